namespace DataLayer.EmailConfigurations
{
    public interface IEmailServices
    {
        /// <summary>
        /// Sends an HTML e-mail; true when it was handed to the mail server, false when sending
        /// failed.
        /// </summary>
        Task<bool> SendEmailAsync(string to, string subject, string htmlBody);
    }
}
