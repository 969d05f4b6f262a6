namespace DataLayer.Models.Stripe
{
    /// <summary>
    /// PaymentId is empty when the charge did not go through.
    /// </summary>
    public class StripePayment
    {
        public string PaymentId { get; set; } = string.Empty;
    }
}
