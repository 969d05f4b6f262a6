using DataLayer.Dtos.RoleDto;

namespace DataLayer.Dtos.MeDto
{
    /// <summary>
    /// The signed-in user. KeyRole is the account kind (UserRole name); userRole is the assigned
    /// role with its permissions, null when none is assigned.
    /// </summary>
    public class ViewUserInfoDto
    {
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Country { get; set; }
        public string? CountryCode { get; set; }
        public string? Phone { get; set; }
        public string? FirmName { get; set; }
        public string? Street { get; set; }
        public string? Suite { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? ZipCode { get; set; }
        public bool IsEmailAuth { get; set; }
        public bool IsPhoneAuth { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? KeyRole { get; set; }
        public ViewRoleDto? userRole { get; set; }
    }
}
