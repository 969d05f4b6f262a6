/*
 * Returns the fixed HTML of the payment receipt e-mail, with [[...]] tokens where the caller puts
 * the purchase details. The page is built from nested tables with inline styles. An outer
 * full-width table centres a 500-pixel inner one. That inner table holds the logo, a banner, the
 * greeting, a seven-row details table and a contact footer.
 */
namespace DataLayer.EmailTemplatesHTML
{
    /// <summary>
    /// Supplies the HTML body of the receipt e-mail sent after a plan is paid for.
    /// </summary>
    public static class PaymentSuccessTemplate
    {
        /// <summary>
        /// The caller replaces [[plan]], [[transactionid]], [[cardtype]], [[username]], [[email]],
        /// [[amount]] and [[mobile]].
        /// </summary>
        public static string GetTemplate()
        {
            // The literal is verbatim (@), so the HTML keeps its line breaks. Its attributes use
            // single quotes because a double quote inside the literal would have to be doubled.
            // [[username]] occurs twice, in the greeting and in the Name row, and a String.Replace
            // call changes every occurrence, so one call fills both. The dollar sign is fixed in
            // the text, so the caller passes only the number: amount 49.99 renders as "$ 49.99".
            // The same text comes back on every call, and strings are immutable, so replacing
            // tokens yields a new string and leaves the template as it is.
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
                Payment Successful
              </td>
            </tr>
            <tr>
              <td style='padding: 30px 20px 0 20px;'>
                <h1 style='font-size: 20px; font-weight: 600;'>Hey [[username]],</h1>
                <p style='font-size: 16px; line-height: 24px;'>
                  Thank you for your payment. Your subscription to <span style='font-weight: 600'>GarsaLia</span>
                  is now active. Here are the details of your purchase:
                </p>
              </td>
            </tr>
            <tr>
              <td style='padding: 10px 20px;'>
                <table role='presentation' width='100%' cellpadding='6' cellspacing='0' style='font-size: 15px; border: 1px solid #e3ecf1;'>
                  <tr><td style='color: #6b6b6b;'>Plan</td><td align='right' style='font-weight: 600;'>[[plan]]</td></tr>
                  <tr><td style='color: #6b6b6b;'>Transaction ID</td><td align='right' style='font-weight: 600;'>[[transactionid]]</td></tr>
                  <tr><td style='color: #6b6b6b;'>Payment Method</td><td align='right' style='font-weight: 600;'>[[cardtype]]</td></tr>
                  <tr><td style='color: #6b6b6b;'>Name</td><td align='right' style='font-weight: 600;'>[[username]]</td></tr>
                  <tr><td style='color: #6b6b6b;'>Email</td><td align='right' style='font-weight: 600;'>[[email]]</td></tr>
                  <tr><td style='color: #6b6b6b;'>Mobile</td><td align='right' style='font-weight: 600;'>[[mobile]]</td></tr>
                  <tr><td style='color: #6b6b6b;'>Amount Paid</td><td align='right' style='font-weight: 600;'>$ [[amount]]</td></tr>
                </table>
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
