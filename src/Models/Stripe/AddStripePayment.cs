namespace DataLayer.Models.Stripe
{
    /// <summary>
    /// Amount is in the currency's smallest unit (cents for "usd").
    /// </summary>
    public record AddStripePayment(
        string CustomerId,
        string ReceiptEmail,
        string Description,
        string Currency,
        long Amount);
}
