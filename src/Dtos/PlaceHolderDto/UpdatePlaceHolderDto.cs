/*
 * Request body naming a placeholder by id, together with a name.
 */
namespace DataLayer.Dtos.PlaceHolderDto
{
    public class UpdatePlaceHolderDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
