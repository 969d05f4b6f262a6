namespace GarsaLia.Models
{
    /// <summary>
    /// The billing details of an organisation; one row per user, keyed by UserId.
    /// </summary>
    public class BillingInfo
    {
        public Guid UserId { get; set; }
        public string? Country { get; set; }
        public string? CardHolderName { get; set; }
        public string? CardNumber { get; set; }
        public string? State { get; set; }
        public string? Address1 { get; set; }
        public string? Address2 { get; set; }
        public string? City { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int Cvv { get; set; }
    }
}
