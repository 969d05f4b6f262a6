namespace DataLayer.Dtos.UserDto
{
    /// <summary>
    /// Password in plain text: it is compared with the decrypted stored password.
    /// </summary>
    public class LoginUserDto
    {
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
