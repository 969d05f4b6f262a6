/*
 * Builds a MIME message and sends it with MailKit's SMTP client, reading every setting from
 * configuration on each call. Any failure along the way is logged through Serilog and returned as
 * false instead of being thrown.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Configuration;
using MimeKit;
using Serilog;

namespace DataLayer.EmailConfigurations
{
    /// <summary>
    /// Sends HTML mail over SMTP to the host and port of the "Email" settings, signing in only
    /// when a user name is set.
    /// </summary>
    public class EmailServices : IEmailServices
    {
        private readonly IConfiguration _config;

        public EmailServices(IConfiguration config)
        {
            _config = config;
        }

        public async Task<bool> SendEmailAsync(string to, string subject, string htmlBody)
        {
            try
            {
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress(_config["Email:SenderName"], _config["Email:From"]));
                message.To.Add(MailboxAddress.Parse(to));
                message.Subject = subject;
                message.Body = new BodyBuilder { HtmlBody = htmlBody }.ToMessageBody();

                using var client = new SmtpClient();
                // Auto lets MailKit choose implicit SSL or STARTTLS from the port and what the
                // server offers. A missing or non-numeric Port makes int.Parse throw, which the
                // catch turns into false.
                await client.ConnectAsync(_config["Email:Host"], int.Parse(_config["Email:Port"]!), SecureSocketOptions.Auto);
                if (!string.IsNullOrEmpty(_config["Email:UserName"]))
                {
                    await client.AuthenticateAsync(_config["Email:UserName"], _config["Email:Password"]);
                }
                await client.SendAsync(message);
                await client.DisconnectAsync(true);
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Log.Error("Error while sending email to " + to + ": " + ex.Message);
                return false;
            }
        }
    }
}
