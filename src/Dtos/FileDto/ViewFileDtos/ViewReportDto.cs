/*
 * Summary of one report for its detail view: template name and logo, file size as text, page and
 * case totals, and counts per verification and qualification state. Its cases are listed as
 * ViewAllCasesDto rows.
 */
namespace DataLayer.Dtos.FileDto.ViewFileDtos
{
    public class ViewReportDto
    {
        public string TemplateName { get; set; }
        public string TemplateLogo { get; set; }
        public string ReportName { get; set; }
        public string FileSize { get; set; }
        public int TotalPages { get; set; }
        public int TotalCases { get; set; }
        public DateTime ReportDate { get; set; }
        public int VerifiedCases { get; set; }
        public int UnVerifiedCases { get; set; }
        public int QualifiedCases { get; set; }
        public int UnQualifiedCases { get; set; }
        public int StandByCases { get; set; }
        public List<ViewAllCasesDto> Cases { get; set; }
    }
}
