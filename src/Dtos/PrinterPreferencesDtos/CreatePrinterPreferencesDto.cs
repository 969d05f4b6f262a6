namespace DataLayer.Dtos.PrinterPreferencesDtos
{
    /// <summary>
    /// The caller's three printer and tray choices, copied onto their PrinterPreferences row.
    /// </summary>
    public class CreatePrinterPreferencesDto
    {
        public string? Preference1Printer { get; set; }
        public string? Preference1Tray { get; set; }
        public string? Preference2Printer { get; set; }
        public string? Preference2Tray { get; set; }
        public string? Preference3Printer { get; set; }
        public string? Preference3Tray { get; set; }
    }
}
