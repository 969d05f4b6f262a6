/*
 * Builds the HTML body of the notice sent once a password reset has completed. One parameterless
 * static method returns a fixed verbatim literal. The literal holds a head style block, a logo, a
 * "Password Reset Successful" banner over an illustration, a greeting carrying the [[username]]
 * token, a confirmation sentence and a single styled link. The caller replaces the token before
 * sending. No state is kept, so calls need no order.
 */
namespace DataLayer.EmailTemplatesHTML
{
    /// <summary>
    /// Stateless static holder. Its one method can be called directly without setup, and concurrent
    /// callers share nothing.
    /// </summary>
    public static class Password_Reset_Success
    {
    

        /// <summary>
        /// Unlike DisableTwoFactor.EmailTemplate, this takes no configuration argument, and every
        /// call returns identical text. The only token is [[username]], appearing once in the
        /// greeting heading. If it is left unreplaced, the reader sees the brackets literally.
        /// Running the OTP replacement on this text as well is harmless, because string.Replace
        /// returns the text unchanged when a token is absent.
        /// </summary>
        public static string GetResetSuccessTemplate()
        {
            // The literal is verbatim but not interpolated, so the CSS braces need no escaping.
            // Attributes use single quotes, so no double quotes have to be doubled. This template
            // has no .code rule, because it shows no code. The .btn a rule styles its one anchor
            // as a filled, rounded button. The .line div has only a bottom border and acts as a
            // horizontal separator between the message and the contact block. The closing quote
            // follows indentation, so the string ends with a newline and spaces after </html>.
            return @"<!DOCTYPE html>
<html>
  <head>
    <title>Email Template</title>
    <style>
      @import url('https://v1.fontapi.ir/css/SFProDisplay');
      * {
        font-family: 'SF Pro Display', sans-serif;
      }
      :root {
        --primary: #5972f2;
      }
      body {
        font: normal  normal normal 16px/16px Inter;

                margin: 0;
                padding: 0;
                background-color: #f1f1f1;
                background: white;
              }

              .container {
                max-width: 500px;
                padding: 20px;
              }
              .container-second {
                max-width: 500px;
                margin: 0 auto;
                padding: 0px 20px;
              }

              .card {
                border-radius: 25px;
                background-color: white;
                padding: 40px;
                padding-bottom: 10px;
                text-align: center;
                border: 1px solid #7b97f5;
              }

              .card img {
                width: 100px;
              }

              .heading {
                font-size: 28px;
                font-weight: bold;
                margin-top: 15px;
                margin-bottom: 5px;
                background: #1f698e;
                width: 100%;
                padding: 20px 0px 20px 0px;
                justify-content: center;
                color: white;
                border-radius: 6px;
                font-family: SF Pro Display;
                font-weight: 600;
              }

              .card-image {
                margin-top: 20px;
              }
              .card-heading {
                font-size: 20px;
                justify-content: left;
                align-self: flex-start;

                color: #14121e;
                font-family: SF Pro Display;
                font-size: 20px;
                font-style: normal;
                font-weight: 600;
                line-height: normal;
              }
              .btn {
                display: flex;
                max-width: 500px;
                margin-top: 0;
                margin-left: auto;
                margin-right: auto;
                padding: 15px;
              }
              .btn a {
                padding: 15px;
                background: #1f698e;
                color: #f1f1f1;
                border: none;
                outline: none;
                border-radius: 6px;
                font-size: 16px;
                font-weight: 600;
                text-decoration:none;
              }
              .line {
                max-width: 500px;
                margin-top: 24px;
                margin-left: auto;
                margin-right: auto;
                border-bottom: 1px solid #e3ecf1;
              }
              .social {
                max-width: 500px;
                margin-top: 10px;
                margin-left: auto;
                margin-right: auto;
                display: flex;
                gap: 24px;
              }
              .social a {
                padding: 3px;
                text-decoration: none;
              }
            </style>
          </head>
          <body>
            <center>
                <div class='container' style='flex-direction: column;'>
                  <center style='margin-bottom: 12px !important;'>
                     <img src='https://assets.example/Mail/logo-blue-black.png' width='150' height='40' alt='Logo' class='logo' />
                  </center>
 <center>
                  <h1 class='heading' style='margin: auto !important;'>
                   Password Reset Successful
                  </h1>
</center>
                  <center style='margin-top: 50px;'>
                    <img width='318' height='236.979' src='https://assets.example/Mail/update-password-illustration.png' />
                  </center>
                  
                </div>
            </center>

            <div class='container-second'>
<h1 class='card-heading'>Hey [[username]],</h1>
              <p style='font-size: 16px; margin-top: -24px; line-height: 24px'>

                 Please note that your password has been successfully reset for the account Garsalia.
              </p>
            </div>
            <div class='btn'>
              <a style='text-decoration:none' href='#'>Lets Enjoy GarsaLia</a>
            </div>
            <div class='line'></div>
            <div class='container-second'>
              <p style='font-size: 14px; margin-top: 10px; line-height: 24px'>
                Get in touch with us at support@contact.example or +1 555 555 5555. <br />To
                find out more, please visit
                <span style='font-weight: 600'>www.contact.example</span>
              </p>
            </div>
            <div class='social'>
              <a href='#' class='social-icon' style='margin-right: 28px !important;'>
                <img width='20' height='20' src='https://assets.example/Mail/linkedin.png'>
              </a>
              <a href='#' class='social-icon' style='margin-right: 28px !important;'>
                <img width='20' height='20' src='https://assets.example/Mail/facebook.png'>
              </a>
              <a href='#' class='social-icon' style='margin-right: 28px !important;'>
               <img width='20' height='20' src='https://assets.example/Mail/instagram.png'>
              </a>
              <a href='#' class='social-icon' style='margin-right: 28px !important;'>
                <img width='20' height='20' src='https://assets.example/Mail/twitter.png'>
              </a>
            </div>
          </body>
        </html>
        ";
        }
    }
}
