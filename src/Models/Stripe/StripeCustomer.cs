namespace DataLayer.Models.Stripe
{
    /// <summary>
    /// CustomerId is empty when the customer could not be created.
    /// </summary>
    public class StripeCustomer
    {
        public string CustomerId { get; set; } = string.Empty;
    }
}
