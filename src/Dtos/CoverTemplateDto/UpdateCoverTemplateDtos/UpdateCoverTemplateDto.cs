using DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto;

namespace DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos
{
    /// <summary>
    /// The boxes to save on a cover template; the coordinates are the police template's
    /// UpdateCoordinatesDto, whose map onto Coordinate both repositories use.
    /// </summary>
    public class UpdateCoverTemplateDto
    {
        public Guid CoverTemplateId { get; set; }
        public List<UpdateCoordinatesDto> updateCoordinatesDtos { get; set; } = new List<UpdateCoordinatesDto>();
    }
}
