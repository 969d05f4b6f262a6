namespace DataLayer.Dtos.StaffDto
{
    /// <summary>
    /// An invitation, mapped onto a new User.
    /// </summary>
    public class AddStaffDto
    {
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string? CountryCode { get; set; }
        public Guid? RoleId { get; set; }
    }
}
