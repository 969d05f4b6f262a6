namespace DataLayer.Dtos.BillingDtos
{
    /// <summary>
    /// A subscription request: the chosen package and the card and billing address it is paid
    /// with. ExpirationDate is "MM/YY". StripeCustomerId and StripePaymentId are filled in by
    /// the repository after the Stripe calls succeed.
    /// </summary>
    public class SubscribePlanDto
    {
        public Guid PlanId { get; set; }
        public string CardNumber { get; set; } = string.Empty;
        public string ExpirationDate { get; set; } = string.Empty;
        public string Cvv { get; set; } = string.Empty;
        public string CardHolderName { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string Address1 { get; set; } = string.Empty;
        public string? Address2 { get; set; }
        public string? StripeCustomerId { get; set; }
        public string? StripePaymentId { get; set; }
    }
}
