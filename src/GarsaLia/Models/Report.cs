/*
 * Stores an uploaded report's file details, page and case counts, its template and cases, and
 * whether, when and by whom it was avoided.
 */
namespace GarsaLia.Models
{
    /// <summary>
    /// An uploaded police report file, read with one police template and split into cases.
    /// </summary>
    public class Report
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public DateTime ReportDate { get; set; }
        public string? FilePath { get; set; }
        public double FileSize { get; set; }
        public int TotalPages { get; set; }
        public int TotalCases { get; set; }
        public int ExtractedAutomatically { get; set; }
        public int ExtractedManually { get; set; }
        /// <summary>
        /// The admin dashboard limits file counts to one organization through this template's
        /// UserId.
        /// </summary>
        public Guid PoliceTemplateId { get; set; }
        public PoliceTemplate? PoliceTemplate { get; set; }
        public ICollection<Case> Cases { get; set; } = new List<Case>();
        /// <summary>
        /// Nullable: the admin dashboard counts a report as not avoided when this is false or null.
        /// </summary>
        public bool? IsAvoided { get; set; }
        public string? AvoidMessage { get; set; }
        public DateTime AvoidAt { get; set; }
        public Guid? AvoidedById { get; set; }
        public User? AvoidedBy { get; set; }
        public bool IsDownloadable { get; set; }
        /// <summary>
        /// Set to UTC when the object is created; dashboard period filters compare against it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
