/*
 * A payment row tied to a Package and to the user in UserId, and deleting either one deletes it.
 * Amount has its own column, so changing the package price later leaves it unchanged.
 */
using GarsaLia.Configurations;

namespace GarsaLia.Models
{
    /// <summary>
    /// One paid subscription period of an organisation (UserId).
    /// </summary>
    public class Payment
    {
        public Guid Id { get; set; }
        public decimal Amount { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public PaymentStatuses Status { get; set; }
        public Guid PackageId { get; set; }
        public Package? Package { get; set; }
        public Guid UserId { get; set; }
        public User? User { get; set; }
        public long TransactionId { get; set; }
        /// <summary>
        /// An int drops leading zeros: last digits 0042 are stored as 42.
        /// </summary>
        public int CardLastFourDigits { get; set; }
        public string? CardType { get; set; }
        public string? StripeCustomerId { get; set; }
        public string? StripeTransactionId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
