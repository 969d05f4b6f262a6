namespace DataLayer.Dtos.PlaceHolderDto
{
    /// <summary>
    /// Mapped onto a new PlaceHolder; the repository then links it to the user's agency.
    /// </summary>
    public class CreatePlaceHolderDto
    {
        public Guid UserId { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
