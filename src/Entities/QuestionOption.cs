/*
 * An answer option; QuestionBankId refers to the QuestionBank row by its key QId.
 */
namespace DataLayer.Entities
{
    public class QuestionOption
    {
        public int OptionId { get; set; }
        public int QuestionBankId { get; set; }
        public QuestionBank? QuestionBank { get; set; }
        public string OptionText { get; set; } = string.Empty;
    }
}
