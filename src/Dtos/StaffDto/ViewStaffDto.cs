using GarsaLia.Configurations;

namespace DataLayer.Dtos.StaffDto
{
    /// <summary>
    /// A staff member, mapped from the User; RoleName is set by the repository.
    /// </summary>
    public class ViewStaffDto
    {
        public Guid Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? CountryCode { get; set; }
        public Guid? RoleId { get; set; }
        public string? RoleName { get; set; }
        public UserStatuses Status { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
