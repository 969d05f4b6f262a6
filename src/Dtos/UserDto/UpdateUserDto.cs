namespace DataLayer.Dtos.UserDto
{
    /// <summary>
    /// Profile edit, mapped onto the User with null-skipping: a member left null keeps the stored
    /// value. E-mail and password are not changed here.
    /// </summary>
    public class UpdateUserDto
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Phone { get; set; }
        public string? CountryCode { get; set; }
        public string? FirmName { get; set; }
        public string? Country { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? Suite { get; set; }
        public string? Street { get; set; }
        public string? ZipCode { get; set; }
    }
}
