namespace DataLayer.Dtos.Dashboard
{
    /// <summary>
    /// Totals for the chosen period: reports uploaded, cases created, cases finalized.
    /// </summary>
    public class MonthlyReportDetailDto
    {
        public int UploadedFilesCount { get; set; }
        public int ReportedCasesCount { get; set; }
        public int FinalizedDocumnetsCount { get; set; }
    }
}
