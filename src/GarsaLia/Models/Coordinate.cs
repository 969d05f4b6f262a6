/*
 * One placement of a PlaceHolder on a page of a template. Whichever of PoliceTemplateId or
 * CoverTemplateId is set tells which template it belongs to.
 */
namespace GarsaLia.Models
{
    /// <summary>
    /// Where a placeholder's box sits on a police template or a cover template page.
    /// </summary>
    public class Coordinate
    {
        public Guid Id { get; set; }
        public Guid PlaceHolderId { get; set; }
        public PlaceHolder? PlaceHolder { get; set; }
        /// <summary>
        /// Both template keys are nullable. A coordinate is deleted together with its placeholder
        /// or with whichever template it points at.
        /// </summary>
        public Guid? PoliceTemplateId { get; set; }
        public Guid? CoverTemplateId { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double CanvasWidth { get; set; }
        public double CanvasHeight { get; set; }
        public double BoxWidth { get; set; }
        public double BoxHeight { get; set; }
        public int PageNo { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
