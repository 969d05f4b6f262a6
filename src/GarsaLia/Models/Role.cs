namespace GarsaLia.Models
{
    /// <summary>
    /// A custom role owned by an organisation (UserId) and given to its staff through
    /// User.RoleId.
    /// </summary>
    public class Role
    {
        public Guid Id { get; set; }
        public string? RoleName { get; set; }
        public Guid? UserId { get; set; }
        public User? User { get; set; }
        public ICollection<Permission> Permissions { get; set; } = new List<Permission>();
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
