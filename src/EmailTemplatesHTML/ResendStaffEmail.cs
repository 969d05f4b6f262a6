/*
 * Returns the fixed HTML of the reminder sent to an invited staff member, with [[...]] tokens for
 * the caller to fill. The reminder has a greeting and one button leading to the link put in for
 * [[href]]. The Configuration using is here only for the type of the method's parameter. The
 * layout is the same as the other templates: a centred 500-pixel table with logo, banner, text,
 * button and contact footer.
 */
using Microsoft.Extensions.Configuration;

namespace DataLayer.EmailTemplatesHTML
{
    /// <summary>
    /// Supplies the HTML body of the reminder e-mail sent again to an invited staff member.
    /// </summary>
    public static class ResendStaffEmail
    {
        /// <summary>
        /// The config argument is not read. The caller replaces [[receiverName]] and [[href]].
        /// </summary>
        public static string SendStaffEmail(IConfiguration config)
        {
            // The verbatim literal writes attributes in single quotes, so it needs no doubled
            // double quotes. The text put in for [[href]] lands inside the single-quoted href
            // attribute, so a single quote in that link would end the attribute early.
            // [[receiverName]] appears only once, in the greeting. Each call returns the same
            // text, and replacing tokens makes new strings, so the template itself never changes.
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
                Set Up Your Profile
              </td>
            </tr>
            <tr>
              <td style='padding: 30px 20px 0 20px;'>
                <h1 style='font-size: 20px; font-weight: 600;'>Hey [[receiverName]],</h1>
                <p style='font-size: 16px; line-height: 24px;'>
                  You have been invited to join <span style='font-weight: 600'>GarsaLia</span>. Your invitation is
                  still waiting: use the button below to set your password and complete your profile.
                </p>
              </td>
            </tr>
            <tr>
              <td align='center' style='padding: 20px;'>
                <a href='[[href]]' style='padding: 15px; background: #1f698e; color: #f1f1f1; border-radius: 6px; font-size: 16px; font-weight: 600; text-decoration: none;'>Set New Profile</a>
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
