/*
 * Manages user accounts through the EF Core context: registration with a verification email, login
 * checks, emailed one-time codes for login and password reset, account activation, and a profile
 * and subscription lookup. Public methods catch their exceptions and report the outcome as a
 * ResponseType holding an HTTP status code and a title, using the exception message as the title
 * for a 500. Private helpers fill HTML email templates by replacing [[...]] markers and return a
 * bool instead of throwing. Several methods open a database transaction so that rows are committed
 * only after the email was accepted. Sub-accounts resolve to a main account through ParentId, and
 * that main account's status decides login and Me.
 */
using DataLayer.Configurations;
using DataLayer.Dtos.MeDto;
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Utils;
using DataLayer.Utils.Environment;
using DataLayer.Utils.TokenClaims;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.AuthRepo
{
    public class AuthRepository : IAuthRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IEmailServices _emailServices;
        private readonly IConfiguration _config;
        private readonly IJwtToken _jwtToken;
        private readonly IMyEnvironment _environment;
        /// <summary>
        /// Stores the injected services without null checks, so a missing dependency only fails
        /// when a method first uses it.
        /// </summary>
        public AuthRepository(PrmsDbContext context, IEmailServices emailServices, IConfiguration config, IJwtToken jwtToken, IMyEnvironment environment)
        {
            _context = context;
            _emailServices = emailServices;
            _config = config;
            _jwtToken = jwtToken;
            _environment = environment;
        }
        /// <summary>
        /// Looks the user up by exact email equality, not lowercased as in Login, builds a fresh
        /// token and sends the welcome mail with its verification link again; the account status is
        /// not checked.
        /// </summary>
        public async Task<ResponseType> ResendEmail(ResendEmailDto resendEmailDto)
        {
            try
            {
                // The role navigation is loaded before the user is passed to GenerateToken.
                var getUser = await _context.Users
                    .Include(usr => usr.userRole)
                    .Where(usr => usr.Email == resendEmailDto.Email).FirstOrDefaultAsync();

                if (getUser == null) { return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "No such user found with the provided email!" }; }

                var token = _jwtToken.GenerateToken(getUser);

                // sendEmail reports both a rejected send and an exception as false, and either one
                // becomes a 409 here.
                if (!await sendEmail(getUser.FirstName, getUser.Email, token))
                {
                    return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Title = "Failed to send email! Please try again later." };
                }
                else
                {
                    return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Email send successfully." };
                }

            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }

        /// <summary>
        /// Runs the whole registration in one transaction: duplicate check, organization role,
        /// insert, default placeholders, token and welcome email. The commit happens only once the
        /// email was accepted, so a failed send rolls back the user and placeholder rows and
        /// returns a 409.
        /// </summary>
        public async Task<ResponseType> RegisterUser(User user)
        {
            await using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {

                /////////////// Logic for checking duplicate ///////////////
                var userCheck = _context.Users.Any(x => user != null && x != null && x.Email == user.Email);
                // Any runs as a synchronous query, and the plain equality leaves case handling to
                // the database collation, unlike the lowercased lookups elsewhere.
                if (userCheck)
                {
                    return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Title = "This email has already been taken." };
                }
                /////////////// Logic for checking duplicate ///////////////

                var userRole = await _context.UserRoles.Where(x => x.Name.ToLower() == "organization").FirstOrDefaultAsync();
                // If no role named "organization" exists, userRole is null and this line throws;
                // the catch then rolls back and returns a 500.
                user.UserRoleId = userRole.Id;
                _context.Users.Add(user);
                // The helper calls SaveChangesAsync itself, which also writes the user just added,
                // inside this same transaction. It swallows its own errors, so registration goes
                // on without placeholders if they fail.
                await CreateDefaultPlaceHoldersForUser(user.Id);
                await _context.SaveChangesAsync();
                // The token is generated after the save, so the user row has already been written
                // within the transaction.
                var token = _jwtToken.GenerateToken(user);
                if (user != null)
                {
                    if (await sendEmail(user.FirstName, user.Email, token))
                    {

                        // Committing only here means a registered account always had its
                        // verification email accepted by the email service.
                        await transaction.CommitAsync();
                        return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "User registered successfully." };
                    }
                    else
                    {
                        await transaction.RollbackAsync();
                        return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Title = "Failed to send email! Please try again later." };
                    }
                }
                else
                {
                    await transaction.RollbackAsync();
                    return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Title = "Failed to send email! Please try again later." };
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a failed save or a missing role, undoes every write
                // made in this transaction.
                await transaction.RollbackAsync();
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }


        }

        /// <summary>
        /// Adds the two default placeholders, "Name" and "Case No", with IsDefault set and the user
        /// as owner and creator, then saves. Errors are only printed to the console, so the caller
        /// cannot tell whether the rows exist. Because it shares the context, its writes join any
        /// transaction the caller has open.
        /// </summary>
        public async Task CreateDefaultPlaceHoldersForUser(Guid userId)
        {
            try
            {
                var defaultPlaceHolders = new string[]
                {
                    "Name",
                    "Case No"
                };

                foreach (var placeholder in defaultPlaceHolders)
                {
                    // Create and save the default placeholder
                    var PlaceHolder = new PlaceHolder
                    {
                        Name = placeholder,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow,
                        UserId = userId,
                        CreatedById = userId,
                        IsDefault = true
                    };

                    _context.PlaceHolders.Add(PlaceHolder);
                }
                await _context.SaveChangesAsync();
            }
            catch (Exception EX)
            {
                Console.WriteLine(EX.Message);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: case-insensitive email lookup, then password, then main
        /// account status, then role. Example: a staff sub-account with the right password whose
        /// parent organization is not Active gets a 409. An unknown email, or a role other than
        /// organization or staff, gets the same 404 message as a wrong password.
        /// </summary>
        public async Task<ResponseType> Login(LoginUserDto loginUserDto)
        {

            /////////////// Logic for checking login ///////////////
            try
            {
                var getUser = await _context.Users
                    .Where(x => x.Email.ToLower() == loginUserDto.Email.ToLower())
                    .Include(x => x.userRole)
                    .FirstOrDefaultAsync();

                if (getUser != null)
                {

                    // Top-level accounts have no ParentId and resolve to their own Id;
                    // sub-accounts resolve to their parent.
                    Guid? parentId = getUser?.ParentId == null
                        ? getUser?.Id
                        : getUser?.ParentId;

                    // If ParentId points to a missing row, mainAccount is null and the status
                    // check below throws, which ends in a 500.
                    var mainAccount = await _context.Users.FindAsync(parentId);

                    // The stored password is passed through PasswordConfigurations.Decrypt and
                    // compared with the submitted text by exact string equality, using the
                    // sub-account's own password, not the main account's.
                    if (loginUserDto.Password != PasswordConfigurations.Decrypt(getUser.Password))
                    {
                        return new ResponseType { StatusCode = StatusCodes.Status403Forbidden, Title = "Either the username or password you are trying to log in with are incorrect." };
                    }
                    if (mainAccount.Status != UserStatuses.Active)
                    {
                        // This path also returns the user in Data, while the unverified status
                        // comes from the main account.
                        return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Title = "Account unverified! Please verify your account.", Data = getUser };
                    }
                    if (getUser.userRole.Name.ToLower() == "organization" || getUser.userRole.Name.ToLower() == "staff")
                    {
                        return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "User retrieved successfully.", Data = getUser };
                    }
                    return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Either the username or password you are trying to log in with are incorrect." };
                }
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
            /////////////// Logic for checking login ///////////////

            return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Either the username or password you are trying to log in with are incorrect." };
        }

        #region GenerateOTP
        /// <summary>
        /// Takes the code from the caller and stores it as a Login OTP before mailing it. A failed
        /// send rolls back the row. On an exception the transaction is disposed without a commit,
        /// so the row is not kept either.
        /// </summary>
        public async Task<ResponseType> GenerateOtp(User user, int otpCode)
        {
            await using var transaction = _context.Database.BeginTransaction();
            try
            {
                var otp = new Otp { UserId = user.Id, otp = otpCode, For = OtpFor.Login };
                _context.Otps.Add(otp);
                await _context.SaveChangesAsync();
                // The template is built from configuration, and the [[username]] and [[otpcode]]
                // markers are then replaced with the user's first name and the code.
                var emailTemplate = TwoFactorOtp.EmailTemplate(_config);
                emailTemplate = emailTemplate.Replace("[[username]]", user.FirstName);
                emailTemplate = emailTemplate.Replace("[[otpcode]]", otpCode.ToString());
                var emailSend = await _emailServices.SendEmailAsync(user.Email, "GarsaLia's OTP Code", emailTemplate);
                if (emailSend == false)
                {
                    await transaction.RollbackAsync();
                    return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Title = "Failed to send email! Please try again later." };
                }
                await transaction.CommitAsync();
                return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Otp Code sent successfully." };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }
        #region ValidateOtp
        /// <summary>
        /// A null user gives a null userId, which matches no row, so the result is 403. Only the
        /// newest Login OTP is compared, so an older code that has not yet expired is still
        /// rejected.
        /// </summary>
        public async Task<ResponseType> validateOtp(User user, string otpCode)
        {
            try
            {
                Guid? userId = user?.Id;
                var getOtp = await _context.Otps
                    .OrderByDescending(o => o.CreatedAt)
                    .Where(o => o.For == OtpFor.Login && o.UserId == userId)
                    .FirstOrDefaultAsync();

                // The expiry rule is in Otp.StillValid. The comparison is textual: a stored 123
                // matches "123" but not "0123". After a match, every Login OTP of the user is
                // deleted, so a code works once.
                if (getOtp != null && getOtp.StillValid() && getOtp.otp.ToString() == otpCode)
                {
                    _context.Otps.RemoveRange(await _context.Otps.Where(o => o.For == OtpFor.Login && o.UserId == userId).ToListAsync());
                    await _context.SaveChangesAsync();
                    return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Otp code verified successfully." };
                }
                else
                {
                    return new ResponseType { StatusCode = StatusCodes.Status403Forbidden, Title = "Invalid otp, please provide a valid otp code." };
                }
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }
        #endregion
        #endregion

        #region Reset Password
        /// <summary>
        /// Requires an existing, Active account found by case-insensitive email. The reset mail is
        /// sent before the OTP row is added, so the row is stored and committed only when the send
        /// succeeded.
        /// </summary>
        public async Task<ResponseType> ResetPassword(string email, int otpCode)
        {
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                var getUser = await _context.Users.Where(x => x.Email.ToLower() == email.ToLower()).FirstOrDefaultAsync();
                if (getUser == null) { return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Account not found with provided email." }; }
                if (getUser.Status != UserStatuses.Active) { return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Title = "Please activate your account first." }; }
                if (getUser != null)
                {
                    var otpObj = new Otp { UserId = getUser.Id, otp = otpCode, For = OtpFor.ResetPassword };
                    var isSent = await sendResetPasswordEmail(getUser.FirstName, getUser.Email, otpCode.ToString());
                    if (isSent)
                    {
                        _context.Otps.Add(otpObj);
                        await _context.SaveChangesAsync();
                        // Commit and rollback here are synchronous calls on the transaction opened
                        // above.
                        transaction.Commit();
                        return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "OTP has been sent successfully in the email." };
                    }
                    else
                    {
                        transaction.Rollback();
                        return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Title = "Email sending failed." };
                    }
                }
                else
                {
                    return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "No user found with the provided email." };
                }
            }
            catch (Exception ex)
            {
                // An exception during lookup, sending or saving rolls back, so no reset OTP stays
                // stored.
                transaction.Rollback();
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }
        /// <summary>
        /// Uses only the newest ResetPassword OTP and requires it to be StillValid. The success
        /// mail is sent before the new password is saved, so a failed send leaves the old password
        /// in place with a 409.
        /// </summary>
        public async Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto)
        {
            try
            {
                var getUser = await _context.Users.Where(x => x.Email.ToLower() == resetPasswordDto.Email.ToLower()).FirstOrDefaultAsync();
                if (getUser != null)
                {
                    var otpObj = await _context.Otps
                        .Where(x => x.UserId == getUser.Id && x.For == OtpFor.ResetPassword)
                        .OrderByDescending(x => x.CreatedAt)
                        .FirstOrDefaultAsync();
                        
                    if (otpObj != null && otpObj.StillValid())
                    {

                        // int.Parse drops leading zeros, so "007" matches a stored 7. This differs
                        // from validateOtp, which compares strings. Non-numeric or overflowing
                        // input throws and ends in a 500.
                        if (int.Parse(resetPasswordDto.OtpCode) == otpObj.otp)
                        {
                            var isSent = await passwordResetSuccess(getUser.FirstName, getUser.Email);
                            if (isSent)
                            {
                                // The new password goes onto the tracked user, and the deletion of
                                // all reset OTPs for that user goes into the same
                                // SaveChangesAsync, so a used code cannot be replayed.
                                getUser.Password = resetPasswordDto.Password;
                                var resetOtps = await _context.Otps
                                    .Where(x => x.UserId == getUser.Id && x.For == OtpFor.ResetPassword)
                                    .ToListAsync();
                                _context.Otps.RemoveRange(resetOtps);
                                await _context.SaveChangesAsync();
                                return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Password updated successfully." };
                            }
                            else
                            {
                                return new ResponseType { StatusCode = StatusCodes.Status409Conflict, Title = "Error while sending email." };
                            }

                        }
                        else
                        {
                            return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Otp not matched." };
                        }
                    }
                    else
                    {
                        return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "Otp not matched." };
                    }
                }
                else
                {
                    return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "User Not Found." };
                }
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }


        /// <summary>
        /// Fills the reset-success template, which needs no configuration, with the user name. A
        /// rejected send and an exception both return false.
        /// </summary>
        private async Task<bool> passwordResetSuccess(string userName, string email)
        {
            try
            {
                var emailTemplate = Password_Reset_Success.GetResetSuccessTemplate();
                emailTemplate = emailTemplate.Replace("[[username]]", userName);
                var emailSend = await _emailServices.SendEmailAsync(email, "GarsaLia's Password Reset Successfull", emailTemplate);
                if (emailSend == false)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Builds the reset template from configuration and fills [[username]] and [[otpcode]]. The
        /// caller treats false as a reason not to store the OTP.
        /// </summary>
        private async Task<bool> sendResetPasswordEmail(string userName, string email, string otpCode)
        {
            try
            {
                var emailTemplate = reset_password.GetResetEmailTempalte(_config);
                emailTemplate = emailTemplate.Replace("[[username]]", userName);
                emailTemplate = emailTemplate.Replace("[[otpcode]]", otpCode);

                var emailSend = await _emailServices.SendEmailAsync(email, "Reset GarsaLia's Password", emailTemplate);
                if (emailSend == false)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Welcome Email
        /// <summary>
        /// Picks the production or development front-end base URL and appends the path directly.
        /// The base must therefore end with a slash: a base of X/ gives
        /// X/auth/verify-account?token=&lt;token&gt;. The link and the user name then replace the
        /// template markers.
        /// </summary>
        private async Task<bool> sendEmail(string userName, string email, string token)
        {
            try
            {
                var baseUrl = _environment.IsProdEnv() ? _config["FrontApp:url"] : _config["FrontApp:devUrl"];
                var href = $"{baseUrl}auth/verify-account?token={token}";
                var emailTemplate = WelcomeEmailTemplate.getWelcomeEmailTemplate();
                emailTemplate = emailTemplate.Replace("[[username]]", userName);
                emailTemplate = emailTemplate.Replace("[[href]]", href);
                var emailSend = await _emailServices.SendEmailAsync(email, "Welcome to GarsaLia", emailTemplate);
                if (emailSend == false)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Reads the whole file synchronously. Nothing here catches file errors, so they reach the
        /// caller.
        /// </summary>
        public string GetEmailTemplate(string filePath)
        {
            return System.IO.File.ReadAllText(filePath);
        }
        /// <summary>
        /// Activates the user with this Id: a missing user gives 404, an already Active one 403,
        /// otherwise the status becomes Active.
        /// </summary>
        public async Task<ResponseType> VerifyAccount(Guid userId)
        {
            try
            {
                var getUser = await _context.Users.FindAsync(userId);

                if (getUser == null)
                {
                    return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Title = "User not found" };
                }

                if (getUser.Status == UserStatuses.Active)
                {
                    return new ResponseType { StatusCode = StatusCodes.Status403Forbidden, Title = "Account already activated." };
                }

                getUser.Status = UserStatuses.Active;
                // Update marks the entity and all its properties as modified, so the save writes
                // the full row, not only Status.
                _context.Users.Update(getUser);
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Account activated successfully." };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }

        /// <summary>
        /// Builds the profile response for the given user: the main account must be Active, the
        /// subscription is read from the main account's payments, and the profile is projected into
        /// a DTO.
        /// </summary>
        public async Task<ResponseType> Me(Guid userId)
        {
            try
            {


                var getUser = await _context.Users.Where(u => u.Id == userId).FirstOrDefaultAsync();
                var parentId = getUser?.ParentId == null
                    ? getUser?.Id
                    : getUser?.ParentId;

                var mainAccount = await _context.Users.FindAsync(parentId);

                // Also covers an unknown userId, because getUser and parentId are then null and
                // mainAccount is null, giving a 401 with no title.
                if (mainAccount?.Status != UserStatuses.Active)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status401Unauthorized
                    };
                }


                // Payments are searched by the main account's Id, so sub-accounts share the
                // parent's newest subscription.
                var getPayment = await _context.Payments
                    .Where(p => p.UserId == parentId)
                    .OrderByDescending(p => p.CreatedAt)
                    .FirstOrDefaultAsync();

                // The projection becomes a single query that also reads the legacy userRole name
                // as KeyRole and, when Role is set, its permissions with service names.
                var user = await _context.Users
                    .Where(u => u.Id == userId)
                    .Select(user => new ViewUserInfoDto
                    {
                        Email = user.Email,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        Country = user.Country,
                        CountryCode = user.CountryCode,
                        Phone = user.Phone,
                        FirmName = user.FirmName,
                        Street = user.Street,
                        Suite = user.Suite,
                        City = user.City,
                        State = user.State,
                        ZipCode = user.ZipCode,
                        IsEmailAuth = user.IsEmailAuth,
                        IsPhoneAuth = user.IsPhoneAuth,
                        CreatedAt = user.CreatedAt,
                        KeyRole = user.userRole.Name,
                        userRole = user.Role != null ? new DataLayer.Dtos.RoleDto.ViewRoleDto
                        {
                            Id = user.Role.Id,
                            RoleName = user.Role.RoleName,
                            viewPermissionDtos = user.Role.Permissions.Select(perm => new DataLayer.Dtos.RoleDto.ViewPermissionDto
                            {
                                Id = perm.Id,
                                IsView = perm.IsView,
                                IsCreate = perm.IsCreate,
                                IsUpdate = perm.IsUpdate,
                                IsDelete = perm.IsDelete,
                                IsImport = perm.IsImport,
                                IsExport = perm.IsExport,
                                AppServiceId = perm.AppServiceId,
                                ServiceName = perm.AppService.Name,
                            }).ToList()
                        } : null
                    })
                .FirstOrDefaultAsync();

                // Compares local time with the newest payment's EndDate, inclusive; with no
                // payment at all, isPaid is false.
                var isPaid = getPayment != null && DateTime.Now <= getPayment.EndDate;



                var me = new
                {
                    isPaid,
                    user
                };

                // The same title and 200 come back whether isPaid is true or false, so callers
                // must read isPaid in Data.
                return new ResponseType { StatusCode = StatusCodes.Status200OK, Title = "Package is subscribed.", Data = me };


            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }


    }
}
