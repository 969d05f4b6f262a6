namespace DataLayer.Dtos.AdminDtos.AdminStripeDto
{
    /// <summary>
    /// The Stripe key pair saved in the payment settings.
    /// </summary>
    public class StripeSettingsDto
    {
        public string PublicKey { get; set; } = string.Empty;
        public string SecretKey { get; set; } = string.Empty;
    }
}
