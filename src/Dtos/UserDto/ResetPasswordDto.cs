namespace DataLayer.Dtos.UserDto
{
    /// <summary>
    /// OtpCode is the code from the e-mail as text (parsed as an int). Password is stored as given,
    /// so the caller passes it already encrypted.
    /// </summary>
    public class ResetPasswordDto
    {
        public string Email { get; set; } = string.Empty;
        public string OtpCode { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
