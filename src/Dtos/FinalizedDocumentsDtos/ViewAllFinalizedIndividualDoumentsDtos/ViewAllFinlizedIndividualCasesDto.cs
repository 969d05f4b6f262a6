/*
 * One finalized case listed on its own, with a file name, town, police template name and finalized
 * date.
 */
namespace DataLayer.Dtos.FinalizedDocumentsDtos.ViewAllFinalizedIndividualDoumentsDtos
{
    public class ViewAllFinlizedIndividualCasesDto
    {
        public Guid CaseId { get; set; }
        public string FileName { get; set; }
        public string Town { get; set; }
        public string PoliceTemplateName { get; set; }
        public DateTime FinalizedDate { get; set; }
    }
}
