namespace DataLayer.Dtos.CoverTemplateDto.ViewCoverTemplateDtos
{
    /// <summary>
    /// A cover template mapped from the CoverTemplate (its coordinates included), with every
    /// placeholder of the agency added by the repository.
    /// </summary>
    public class ViewCoverTemplateDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? FilePath { get; set; }
        public List<ViewCoordinatesForCoverTemplate> Coordinates { get; set; } = new List<ViewCoordinatesForCoverTemplate>();
        public List<ViewPlaceHoldersForCoverTemplateDto> PlaceHolders { get; set; } = new List<ViewPlaceHoldersForCoverTemplateDto>();
    }

    public class ViewPlaceHoldersForCoverTemplateDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Null when the placeholder has no box on this template.
        /// </summary>
        public ViewCoordinatesForCoverTemplate? Coordinates { get; set; }
    }
}
