/*
 * Request bodies naming the case or cover template to download.
 */
namespace DataLayer.Dtos.DownloadDtos
{
    public class DownloadPoliceReportDto
    {
        public Guid CaseId { get; set; }
    }

    public class DownloadCoverLetterDto
    {
        public Guid CoverTemplateId { get; set; }
    }
}
