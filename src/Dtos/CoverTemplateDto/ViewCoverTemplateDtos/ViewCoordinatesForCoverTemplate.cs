namespace DataLayer.Dtos.CoverTemplateDto.ViewCoverTemplateDtos
{
    /// <summary>
    /// A placeholder's box on a cover template, mapped 1:1 from the Coordinate (PlaceholderName
    /// flattened from its PlaceHolder); Value and PoliceTmplateCoordinate are filled in for a
    /// case's cover letter.
    /// </summary>
    public class ViewCoordinatesForCoverTemplate
    {
        public Guid Id { get; set; }
        public Guid PlaceHolderId { get; set; }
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
        public string PlaceholderName { get; set; } = string.Empty;
        public string? Value { get; set; }
        public PoliceTmplateCoordinate? PoliceTmplateCoordinate { get; set; }
    }

    /// <summary>
    /// The size of the same placeholder's box on the case's police template.
    /// </summary>
    public class PoliceTmplateCoordinate
    {
        public double BoxHeight { get; set; }
        public double BoxWidth { get; set; }
    }
}
