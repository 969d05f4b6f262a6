namespace DataLayer.Models
{
    /// <summary>
    /// A user's three printer/tray choices; one row per user, keyed by UserId.
    /// </summary>
    public class PrinterPreferences
    {
        public Guid UserId { get; set; }
        public string? Preference1Printer { get; set; }
        public string? Preference1Tray { get; set; }
        public string? Preference2Printer { get; set; }
        public string? Preference2Tray { get; set; }
        public string? Preference3Printer { get; set; }
        public string? Preference3Tray { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
