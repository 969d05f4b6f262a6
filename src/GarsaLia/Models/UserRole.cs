namespace GarsaLia.Models
{
    /// <summary>
    /// The kind of account (admin, organization, staff, adminstaff), seeded with fixed ids.
    /// </summary>
    public class UserRole
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
