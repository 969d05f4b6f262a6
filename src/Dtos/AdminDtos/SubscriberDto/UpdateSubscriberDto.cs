namespace DataLayer.Dtos.AdminDtos.SubscriberDto
{
    /// <summary>
    /// A partial profile update of a subscriber: only the members that are not null are copied
    /// onto the User.
    /// </summary>
    public class UpdateSubscriberDto
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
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
