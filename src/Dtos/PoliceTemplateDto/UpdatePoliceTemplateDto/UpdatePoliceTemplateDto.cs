namespace DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto
{
    /// <summary>
    /// The boxes to save on a police template: an existing Id updates that coordinate, any other
    /// Id adds a new one.
    /// </summary>
    public class UpdatePoliceTemplateDto
    {
        public Guid PoliceTemplateId { get; set; }
        public List<UpdateCoordinatesDto> updateCoordinatesDtos { get; set; } = new List<UpdateCoordinatesDto>();
    }
}
