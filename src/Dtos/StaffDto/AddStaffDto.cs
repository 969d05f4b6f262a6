using GarsaLia.Configurations;

namespace DataLayer.Dtos.StaffDto
{
    /// <summary>
    /// An invitation, mapped onto a new User. The new user starts Pending (Status is fixed, not
    /// read from the request) until the invitee sets a password.
    /// </summary>
    public class AddStaffDto
    {
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public string? CountryCode { get; set; }
        public Guid? RoleId { get; set; }
        public UserStatuses Status => UserStatuses.Pending;
    }
}
