/*
 * Request body marking a report as avoided or not, with a message.
 */
namespace DataLayer.Dtos.ReportDto
{
    public class AvoidReportDto
    {
        public Guid ReportId { get; set; }
        public bool? IsAvoided { get; set; }
        public string? Message { get; set; }
    }
}
