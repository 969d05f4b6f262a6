/*
 * Three nested shapes for the finalized documents view: a report holds its finalized cases, and
 * each case holds its passengers.
 */
namespace DataLayer.Dtos.FinalizedDocumentsDtos.ViewAllFinalizedDocumnetsDto
{
    public class ViewAllFinalizedDocumentsDto
    {
        public Guid ReportId { get; set; }
        public string FileName { get; set; }
        public string Town { get; set; }
        public string PoliceTemplateName { get; set; }
        /// <summary>
        /// Every level has its own IsDownloadable flag, so a report, a case and a passenger can
        /// each be marked separately.
        /// </summary>
        public bool IsDownloadable { get; set; }
        public DateTime FinalizedDate { get; set; }
        public List<ViewAllFinalizedCases> FinalizedCases { get; set; }
        /// <summary>
        /// Finalized cases plus their passengers.
        /// </summary>
        public int TotalCases { get; set; }
    }

    public class ViewAllFinalizedCases
    {
        public Guid CaseId { get; set; }
        public string ClientName { get; set; }
        public bool IsDownloadable { get; set; }
        public List<ViewAllPassengers> Passengers { get; set; }
    }

    public class ViewAllPassengers
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Each passenger repeats its CaseId even though it is already nested under that case.
        /// </summary>
        public Guid CaseId { get; set; }
        public string Name { get; set; }
        public bool IsDownloadable { get; set; }
    }
}
