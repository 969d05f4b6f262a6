namespace DataLayer.Dtos.StaffDto
{
    /// <summary>
    /// Staff edit, mapped onto the User found by Id with null-skipping: a member left null keeps
    /// the stored value.
    /// </summary>
    public class UpdateStaffDto
    {
        public Guid Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? CountryCode { get; set; }
        public Guid? RoleId { get; set; }
    }
}
