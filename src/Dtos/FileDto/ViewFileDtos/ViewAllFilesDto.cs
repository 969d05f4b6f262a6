/*
 * One row of the uploaded-files list: a report with its town, uploader, upload and accident dates,
 * avoid details and per-status case counts.
 */
namespace DataLayer.Dtos.FileDto.ViewFileDtos
{
    public class ViewAllFilesDto
    {
        public Guid ReportId { get; set; }
        public string FileName { get; set; }
        public string Town { get; set; }
        public string CreatedBy { get; set; }
        public DateTime UploadDate { get; set; }
        public string? AvoidedMessage { get; set; }
        /// <summary>
        /// IsAvoided is nullable, and AvoidedDate is text rather than a DateTime, so its format is
        /// fixed wherever the value is built.
        /// </summary>
        public bool? IsAvoided { get; set; }
        public string AvoidedBy { get; set; }
        public string AvoidedDate { get; set; }
        public int TotalCases { get; set; }
        /// <summary>
        /// The count of verified cases, then replaced by a percentage such as "40%".
        /// </summary>
        public string Verified { get; set; }
        public int Qualified { get; set; }
        public int UnQualified { get; set; }
        public int StandBy { get; set; }
        public DateTime AccidentDate { get; set; }
    }
}
