/*
 * Three nested shapes: a report with its name and file path, its coordinate boxes, and for each
 * box the placeholder it belongs to.
 */
namespace DataLayer.Dtos.ReportDto
{
    public class ViewReportForNewCaseByIdDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public List<ViewReportCoordinateDto> Coordinates { get; set; }
    }

    public class ViewReportCoordinateDto
    {
        public Guid Id { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double CanvasWidth { get; set; }
        public double CanvasHeight { get; set; }
        public double BoxWidth { get; set; }
        public double BoxHeight { get; set; }
        public int PageNo { get; set; }
        /// <summary>
        /// Each box carries CreatedAt and UpdatedAt, unlike the coordinate view DTO for police
        /// templates.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public Guid PlaceHolderId { get; set; }
        public ViewReportPlaceHolderDto PlaceHolder { get; set; }
        /// <summary>
        /// PoliceTemplateId and CoverTemplateId are both nullable, so a box may carry either
        /// template id, or neither.
        /// </summary>
        public Guid? PoliceTemplateId { get; set; }
        public Guid? CoverTemplateId { get; set; }
    }

    public class ViewReportPlaceHolderDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// IsDefault is a plain flag on the placeholder; nothing here acts on it.
        /// </summary>
        public bool IsDefault { get; set; }
    }
}
