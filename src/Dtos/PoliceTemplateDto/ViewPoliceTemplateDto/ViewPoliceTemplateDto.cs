namespace DataLayer.Dtos.PoliceTemplateDto.ViewPoliceTemplateDto
{
    /// <summary>
    /// A template mapped from the PoliceTemplate, with every placeholder of the agency and, where
    /// set, its box on this template.
    /// </summary>
    public class ViewPoliceTemplateDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? FileName { get; set; }
        public string? FilePath { get; set; }
        public string? LogoPath { get; set; }
        public List<ViewPlaceHoldersForTemplateDto> PlaceHolders { get; set; } = new List<ViewPlaceHoldersForTemplateDto>();
    }

    public class ViewPlaceHoldersForTemplateDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Null when the placeholder has no box on this template.
        /// </summary>
        public ViewCoordinatesForPoliceTemplateDto? Coordinates { get; set; }
    }
}
