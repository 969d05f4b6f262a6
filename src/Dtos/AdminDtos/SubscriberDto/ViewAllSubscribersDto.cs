using GarsaLia.Configurations;

namespace DataLayer.Dtos.AdminDtos.SubscriberDto
{
    /// <summary>
    /// One subscribing organization in the admin list. The User members are mapped by name;
    /// isPackegeExpired and StaffMembers are filled in by the repository.
    /// </summary>
    public class ViewAllSubscribersDto
    {
        public Guid Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string Email { get; set; } = string.Empty;
        public string? CountryCode { get; set; }
        public string? Phone { get; set; }
        public string? FirmName { get; set; }
        public string? Country { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? Suite { get; set; }
        public string? Street { get; set; }
        public string? ZipCode { get; set; }
        public UserStatuses Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool isPackegeExpired { get; set; }
        public StaffMembersDto[] StaffMembers { get; set; } = Array.Empty<StaffMembersDto>();
    }

    /// <summary>
    /// A staff member of a subscribing organization, as listed under it.
    /// </summary>
    public class StaffMembersDto
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string Email { get; set; } = string.Empty;
        public string? Phone { get; set; }
    }
}
