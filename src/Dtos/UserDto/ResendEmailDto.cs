/*
 * Request body naming only the e-mail address to send to again.
 */
namespace DataLayer.Dtos.UserDto
{
    public class ResendEmailDto
    {
        public string Email { get; set; } = string.Empty;
    }
}
