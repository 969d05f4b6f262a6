namespace DataLayer.Models.Stripe
{
    /// <summary>
    /// Card details as typed by the user; the expiry parts are the "MM/YY" string split at "/".
    /// </summary>
    public record AddStripeCard(
        string Name,
        string CardNumber,
        string ExpirationYear,
        string ExpirationMonth,
        string Cvc);
}
