namespace DataLayer.Dtos.UserDto
{
    /// <summary>
    /// A user's profile, mapped from the User; RoleName and the firm's address fields are set by
    /// the repository afterwards.
    /// </summary>
    public class ViewUserDto
    {
        public Guid Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? CountryCode { get; set; }
        public string? Phone { get; set; }
        public string? RoleName { get; set; }
        public string? FirmName { get; set; }
        public string? Country { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? Suite { get; set; }
        public string? Street { get; set; }
        public string? ZipCode { get; set; }
        public bool IsEmailAuth { get; set; }
        public bool IsPhoneAuth { get; set; }
    }
}
