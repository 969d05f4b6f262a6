using GarsaLia.Configurations;

namespace GarsaLia.Models
{
    /// <summary>
    /// An account: an organisation (ParentId null), one of its staff (ParentId = the
    /// organisation's Id), or an admin. UserRoleId is the kind of account; RoleId the custom role
    /// (with its permissions) given to a staff member.
    /// </summary>
    public class User
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string Email { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public string? CountryCode { get; set; }
        public string? Password { get; set; }
        public string? FirmName { get; set; }
        public string? Country { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? Suite { get; set; }
        public string? Street { get; set; }
        public string? ZipCode { get; set; }
        public bool IsEmailAuth { get; set; }
        public bool IsPhoneAuth { get; set; }
        public UserStatuses Status { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        public Guid UserRoleId { get; set; }
        public UserRole? userRole { get; set; }

        public Guid? RoleId { get; set; }
        public Role? Role { get; set; }

        public ICollection<User> Children { get; set; } = new List<User>();
        public ICollection<Payment> payments { get; set; } = new List<Payment>();
        public BillingInfo? Billing { get; set; }
        public ICollection<PoliceTemplate> policeTemplates { get; set; } = new List<PoliceTemplate>();
        public ICollection<CoverTemplate> CoverTempates { get; set; } = new List<CoverTemplate>();
        public ICollection<MarketingLibrary> MarketingLibraries { get; set; } = new List<MarketingLibrary>();
    }
}
