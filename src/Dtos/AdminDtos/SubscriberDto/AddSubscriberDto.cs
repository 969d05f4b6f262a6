namespace DataLayer.Dtos.AdminDtos.SubscriberDto
{
    /// <summary>
    /// An organization invited by an admin; mapped by name onto a new User. The password is set
    /// later by the subscriber through the e-mailed link.
    /// </summary>
    public class AddSubscriberDto
    {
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
    }
}
