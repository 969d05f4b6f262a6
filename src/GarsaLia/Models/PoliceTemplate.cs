/*
 * Deleting the owner in UserId deletes this row. Deleting the row deletes its Coordinates and its
 * Reports, and through the reports the reports' Cases. CreatedBy and UpdatedBy are cleared when
 * those users are deleted.
 */
namespace GarsaLia.Models
{
    /// <summary>
    /// A police report layout of an organisation (UserId); reports are uploaded against it.
    /// </summary>
    public class PoliceTemplate
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? FileName { get; set; }
        public string? FilePath { get; set; }
        public string? LogoPath { get; set; }
        public Guid UserId { get; set; }
        public User? User { get; set; }
        public Guid? CreatedById { get; set; }
        public User? CreatedBy { get; set; }
        public Guid? UpdatedById { get; set; }
        public User? UpdatedBy { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public ICollection<Report> Reports { get; set; } = new List<Report>();
        public ICollection<Coordinate> Coordinates { get; set; } = new List<Coordinate>();
    }
}
