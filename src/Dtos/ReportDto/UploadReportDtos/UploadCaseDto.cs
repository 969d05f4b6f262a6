namespace DataLayer.Dtos.ReportDto.UploadReportDtos
{
    /// <summary>
    /// One case of an uploaded report; extracteddata is stored as JSON.
    /// </summary>
    public class UploadCaseDto
    {
        public string ClientName { get; set; }
        public string? Pages { get; set; }
        public string CaseName { get; set; }
        public string FilePath { get; set; }
        public string CaseNo { get; set; }
        public object? extracteddata { get; set; }
    }
}
