/*
 * Read model of a single case for display: its identifiers, extracted data as Json.NET objects,
 * status enums, the optional case type entity and a list of log entries. ViewCaseLogs is the shape
 * of each log entry, recording a qualification status with its message, user name and time.
 */
using GarsaLia.Configurations;
using GarsaLia.Models;
using Newtonsoft.Json.Linq;

namespace DataLayer.Dtos.FileDto.ViewCaseDtos
{
    public class ViewCaseDto
    {
        public Guid Id { get; set; }
        public Guid ReportId { get; set; }
        public string CaseName { get; set; }
        public string ClientName { get; set; }
        public string CaseNo { get; set; }
        public string? Pages { get; set; }
        /// <summary>
        /// ExtractedData is a JObject and ExtraData a JArray, so their contents are free-form JSON
        /// rather than typed members.
        /// </summary>
        public JObject ExtractedData { get; set; }
        public JArray ExtraData { get; set; }
        public string FilePath { get; set; }
        public CaseVerificationStatuses VerificationStatus { get; set; }
        public CaseStatuses Status { get; set; }
        public QualificationStatuses QualificationStatus { get; set; }
        public DateTime? FinalizedDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public Guid? CaseTypeId { get; set; }
        /// <summary>
        /// CaseType holds the model entity itself rather than a DTO.
        /// </summary>
        public CaseType? CaseType { get; set; }
        public bool IsConverted { get; set; }
        public List<ViewCaseLogs> CaseLogs { get; set; }
        /// <summary>
        /// The next case of the report by first page; Guid.Empty for the last one.
        /// </summary>
        public Guid NextCaseId { get; set; }
    }

    public class ViewCaseLogs
    {
        public Guid Id { get; set; }
        public QualificationStatuses QualificationStatus { get; set; }
        public string Message { get; set; }
        public string UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
