/*
 * Returns the fixed HTML of the e-mail that shows a one-time code in large, spaced digits under a
 * greeting. A note for readers who did not ask for the code follows. The configuration parameter
 * only fixes the method's signature, so the returned text is identical on every call whatever
 * configuration is passed.
 */
using Microsoft.Extensions.Configuration;

namespace DataLayer.EmailTemplatesHTML
{
    /// <summary>
    /// Supplies the HTML body of the e-mail that carries a one-time sign-in or two-step code.
    /// </summary>
    public static class TwoFactorOtp
    {
        /// <summary>
        /// The config argument is not read. The caller replaces [[username]] and [[otpcode]].
        /// </summary>
        public static string EmailTemplate(IConfiguration config)
        {
            // The code cell uses a letter-spacing of 1rem, so a six-digit code such as 123456 is
            // drawn with a gap of one root font size after each digit. The whitespace around
            // [[otpcode]] in that cell collapses when rendered, so the caller need not trim the
            // code. Attributes are single-quoted so the verbatim literal holds the HTML without
            // doubled double quotes. Replacing tokens returns a new string and leaves this text
            // untouched.
            return @"<!DOCTYPE html>
<html>
  <head>
    <meta charset='utf-8' />
    <title>Email Template</title>
  </head>
  <body style='margin: 0; padding: 0; background: #ffffff; font-family: Arial, sans-serif; color: #14121e;'>
    <table role='presentation' width='100%' cellpadding='0' cellspacing='0'>
      <tr>
        <td align='center' style='padding: 20px;'>
          <table role='presentation' width='500' cellpadding='0' cellspacing='0' style='max-width: 500px;'>
            <tr>
              <td align='center' style='padding-bottom: 12px;'>
                <img src='https://assets.example/Mail/logo-blue-black.png' width='150' height='40' alt='Logo' />
              </td>
            </tr>
            <tr>
              <td align='center' style='background: #1f698e; color: #ffffff; font-size: 28px; font-weight: 600; padding: 20px 0; border-radius: 6px;'>
                Verify OTP
              </td>
            </tr>
            <tr>
              <td style='padding: 30px 20px 0 20px;'>
                <h1 style='font-size: 20px; font-weight: 600;'>Hey [[username]],</h1>
                <p style='font-size: 16px; line-height: 24px;'>
                  To keep your account safe, we have generated a One-Time Password (OTP) for you.
                  Enter the code below to continue signing in to <span style='font-weight: 600'>GarsaLia</span>.
                </p>
              </td>
            </tr>
            <tr>
              <td align='center' style='padding: 15px; color: #5972f2; font-size: 32px; letter-spacing: 1rem;'>
                [[otpcode]]
              </td>
            </tr>
            <tr>
              <td style='padding: 10px 20px 0 20px;'>
                <p style='font-size: 14px; line-height: 24px;'>If you did not ask for this code, you can ignore this e-mail.</p>
              </td>
            </tr>
            <tr>
              <td style='border-top: 1px solid #e3ecf1; padding: 10px 20px; font-size: 14px; line-height: 24px;'>
                Get in touch with us at support@contact.example or +1 555 555 5555. <br />To
                find out more, please visit <span style='font-weight: 600'>www.contact.example</span>
              </td>
            </tr>
          </table>
        </td>
      </tr>
    </table>
  </body>
</html>
";
        }
    }
}
