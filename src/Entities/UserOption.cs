namespace DataLayer.Entities
{
    /// <summary>
    /// An option chosen in an attempt; the key is the pair (AttemptId, OptionId).
    /// </summary>
    public class UserOption
    {
        public int OptionId { get; set; }
        public QuestionOption? Option { get; set; }
        public int AttemptId { get; set; }
        public Attempt? Attempt { get; set; }
    }
}
