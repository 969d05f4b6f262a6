using GarsaLia.Configurations;

namespace GarsaLia.Models
{
    /// <summary>
    /// A status change of a case, with who made it.
    /// </summary>
    public class CaseLog
    {
        public Guid Id { get; set; }
        public Guid CaseId { get; set; }
        public Guid UserId { get; set; }
        public User? User { get; set; }
        public QualificationStatuses QualificationStatus { get; set; }
        public string? Message { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
