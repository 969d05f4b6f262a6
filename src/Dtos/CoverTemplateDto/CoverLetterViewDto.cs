namespace DataLayer.Dtos.CoverTemplateDto
{
    /// <summary>
    /// Which cover letter to fill: Type "case" takes the case CaseId; any other Type takes the
    /// newest pending case of ReportId, filtered by ReportType ("qualified", "unqualified",
    /// "standby" or "all").
    /// </summary>
    public class CoverLetterViewDto
    {
        public Guid TemplateId { get; set; }
        public string? Type { get; set; }
        public Guid? CaseId { get; set; }
        public string? ReportType { get; set; }
        public Guid? ReportId { get; set; }
    }
}
