using DataLayer.Configurations;

namespace GarsaLia.Models
{
    /// <summary>
    /// A one-time code sent to a user; several rows may exist per user and purpose, the newest
    /// (CreatedAt) being the one checked. Id is only the row key.
    /// </summary>
    public class Otp
    {
        /// <summary>Minutes a code stays valid after CreatedAt; a code that verifies is removed.</summary>
        public const int ValidMinutes = 10;

        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public int otp { get; set; }
        public OtpFor For { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>Whether the code is still within ValidMinutes of CreatedAt.</summary>
        public bool StillValid() => CreatedAt >= DateTime.UtcNow.AddMinutes(-ValidMinutes);
    }
}
