using DataLayer.Dtos.ReportDto.UploadReportDtos;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Dtos.ReportDto
{
    /// <summary>
    /// A police report file with its cases as already split and extracted by the caller.
    /// </summary>
    public class UploadReportDto
    {
        public IFormFile Report { get; set; }
        public string ReportName { get; set; }
        public string FilePath { get; set; }
        public DateTime ReportDate { get; set; }
        public int TotalPages { get; set; }
        public int TotalCases { get; set; }
        public Guid PoliceTemplateId { get; set; }
        public List<UploadCaseDto> uploadCaseDtos { get; set; }
    }
}
