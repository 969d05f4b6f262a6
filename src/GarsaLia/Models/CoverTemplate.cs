/*
 * Owned through UserId, whose deletion deletes this row. Deleting the row deletes its Coordinates
 * and clears CoverTemplateId on cases. Deleting a creator or updater clears CreatedBy or
 * UpdatedBy.
 */
namespace GarsaLia.Models
{
    /// <summary>
    /// A cover letter layout of an organisation (UserId); deleting only sets IsDeleted.
    /// </summary>
    public class CoverTemplate
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? FilePath { get; set; }
        public Guid UserId { get; set; }
        public Guid? CreatedById { get; set; }
        public User? CreatedBy { get; set; }
        public Guid? UpdatedById { get; set; }
        public User? UpdatedBy { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Setting IsDeleted keeps the row, so its coordinates and cases keep it too.
        /// </summary>
        public bool IsDeleted { get; set; }
        public ICollection<Coordinate> Coordinates { get; set; } = new List<Coordinate>();
    }
}
