namespace DataLayer.Dtos.ProfileDto.ViewSetNewProfile
{
    /// <summary>
    /// Password is stored as given, so the caller passes it already encrypted.
    /// </summary>
    public class SetNewProfileDto
    {
        public string Password { get; set; } = string.Empty;
    }
}
