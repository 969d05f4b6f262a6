namespace DataLayer.Models
{
    /// <summary>
    /// The Stripe keys set by the admin; the code keeps a single row.
    /// </summary>
    public class PaymentSetting
    {
        public Guid Id { get; set; }
        public string? PublicKey { get; set; }
        public string? SecretKey { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
