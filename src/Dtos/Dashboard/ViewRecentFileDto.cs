namespace DataLayer.Dtos.Dashboard
{
    /// <summary>
    /// A recently uploaded report. UploadDate is formatted "MMMM dd, yyyy".
    /// </summary>
    public class ViewRecentFileDto
    {
        public Guid ReportId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string PoliceTmplate { get; set; } = string.Empty;
        public string UploadDate { get; set; } = string.Empty;
        public int Pages { get; set; }
        public int Cases { get; set; }
    }
}
