using DataLayer.Configurations;
using GarsaLia.Configurations;

namespace GarsaLia.Models
{
    /// <summary>
    /// One case cut out of a report. CreatedBy is the id of the user who uploaded it, and the
    /// key of the User navigation (emptied when that user is deleted).
    /// </summary>
    public class Case
    {
        public Guid Id { get; set; }
        public Guid ReportId { get; set; }
        public Report? Report { get; set; }
        public string? ClientName { get; set; }
        public string? CaseNo { get; set; }
        public string? CaseName { get; set; }
        public string? FilePath { get; set; }
        public string? Pages { get; set; }
        /// <summary>JSON object of the extracted fields.</summary>
        public string? ExtractedData { get; set; }
        /// <summary>JSON array of the passengers; starts as an empty array.</summary>
        public string? ExtraData { get; set; } = "[]";
        /// <summary>"P1", "P2", "Needs_QC", "Redaction_Incomplete", "Needs_SME", "Missing_Document" or "No".</summary>
        public string? Qualification { get; set; }
        public string? FinalizeState { get; set; }
        public string? ReportGenerator { get; set; }
        public CaseExtractionMethod? CaseExtractionMethod { get; set; }
        public CaseVerificationStatuses VerificationStatus { get; set; }
        public QualificationStatuses QualificationStatus { get; set; }
        public CaseStatuses Status { get; set; }
        public bool IsProcessing { get; set; }
        public bool IsConverted { get; set; }
        public bool IsDownloadable { get; set; }
        public bool IsCoverTemplateUpdated { get; set; }
        public DateTime? FinalizedDate { get; set; }
        public DateTime? IsConvertedDate { get; set; }
        public DateTime? QualifiedDate { get; set; }
        public DateTime? UnQualifiedDate { get; set; }
        public DateTime? StandByDate { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public Guid? CreatedBy { get; set; }
        public User? User { get; set; }
        public Guid? CaseTypeId { get; set; }
        public CaseType? CaseType { get; set; }
        public ICollection<CaseLog> CaseLogs { get; set; } = new List<CaseLog>();
        public ICollection<CaseMarketing> CaseMarketings { get; set; } = new List<CaseMarketing>();
        public ICollection<Passenger> Passengers { get; set; } = new List<Passenger>();
        public ICollection<Document> Documents { get; set; } = new List<Document>();
        public Guid? CoverTemplateId { get; set; }
        public CoverTemplate? CoverTemplate { get; set; }
        public string? CoverTempaltePath { get; set; }
        /// <summary>The chosen marketing library ids, joined with ";".</summary>
        public string? MarketingLibrariesIds { get; set; }
        public string? FinalizedDocumentPath { get; set; } = "";
    }
}
