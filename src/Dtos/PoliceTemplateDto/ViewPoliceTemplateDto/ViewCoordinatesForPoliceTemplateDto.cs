/*
 * Position data for one placeholder box: two x/y pairs, the canvas and box dimensions, and a page
 * number.
 */
namespace DataLayer.Dtos.PoliceTemplateDto.ViewPoliceTemplateDto
{
    /// <summary>
    /// A placeholder's box on a police template, mapped 1:1 from the Coordinate.
    /// </summary>
    public class ViewCoordinatesForPoliceTemplateDto
    {
        public Guid Id { get; set; }
        public Guid PlaceHolderId { get; set; }
        /// <summary>
        /// PoliceTemplateId is nullable while PlaceHolderId is not, so a box always names its
        /// placeholder but may have no template id.
        /// </summary>
        public Guid? PoliceTemplateId { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double CanvasWidth { get; set; }
        public double CanvasHeight { get; set; }
        public double BoxWidth { get; set; }
        public double BoxHeight { get; set; }
        public int PageNo { get; set; }
    }
}
