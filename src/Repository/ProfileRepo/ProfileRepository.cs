/*
 * Handles user profile data through the EF Core context: reading and updating profiles, saving
 * password changes, activating invited users, and issuing and checking one-time codes for email
 * and phone two-factor login. Most public methods put their work in a catch-all and report results
 * as a ResponseType with an HTTP status code and title, so callers check StatusCode instead of
 * catching exceptions. In the code flow, a generator stores an Otp row for a user and channel. The
 * matching verify or confirm method reads the newest row for that channel, checks StillValid and
 * the value, changes the user's auth flag, and deletes every row for that channel. Profile reads
 * take firm name and address from the parent user when ParentId is set, and from the user itself
 * otherwise.
 */
using AutoMapper;
using DataLayer.Configurations;
using DataLayer.Dtos;
using DataLayer.Dtos.ProfileDto.ViewSetNewProfile;
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Models;
using DataLayer.Utils;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using MailKit.Search;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;

namespace DataLayer.Repository.ProfileRepo
{
    public class ProfileRepository : IProfileRepository
    {
        /// <summary>
        /// One shared context for all methods. Each SaveChangesAsync writes every change tracked so
        /// far in this instance, not just the change made by the current method.
        /// </summary>
        private readonly PrmsDbContext _context;
        /// <summary>
        /// Copies DTO fields onto tracked entities, and entity fields onto view DTOs. Which
        /// properties move depends on the mapping profiles, not on this class.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Used only by the two email code generators. Its boolean result decides whether the
        /// stored code is committed or rolled back.
        /// </summary>
        private readonly IEmailServices _emailServices;
        /// <summary>
        /// Passed to the email template builders so they can produce the message body.
        /// </summary>
        private readonly IConfiguration _config;

        public ProfileRepository(PrmsDbContext context, IMapper mapper, IEmailServices emailServices, IConfiguration config)
        {
            _context = context;
            _mapper = mapper;
            _emailServices = emailServices;
            _config = config;
        }

        public async Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId)
        {
            try
            {
                // FindAsync looks up by primary key and returns the tracked instance, so the
                // mapping below changes the entity EF is already watching.
                User? userExsisting = await _context.Users.FindAsync(userId);
                if (userExsisting == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "User not found.",
                    };
                }
                // Maps into the existing object instead of creating a new one. EF's change tracker
                // then marks only the properties the mapping actually changed as modified.
                _mapper.Map(updateUserDto, userExsisting);
                await _context.SaveChangesAsync();
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "User updated successfully.",
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
            }
        }

        public async Task<ResponseType> GetUser(Guid userId)
        {
            try
            {
                // Role and userRole are both loaded because the role name below can come from
                // either one.
                User? user = await _context.Users.Include(u => u.Role).Include(u => u.userRole)
                    .Where(u => u.Id == userId).FirstOrDefaultAsync();
                // Picks the user whose firm and address fields are shown. For example, a staff
                // user with ParentId P resolves to P, a user with no parent resolves to their own
                // Id, and a missing user gives null.
                Guid? parentId = (user == null || user.ParentId == null) ? user?.Id : user.ParentId;

                // This lookup runs before the check on user, so it also runs for an id that
                // matches no user.
                User? organzationUser = await _context.Users.FindAsync(parentId);

                if (user != null)
                {
                    ViewUserDto viewUserDto = new();
                    _mapper.Map(user, viewUserDto);
                    // Role.RoleName is preferred. userRole.Name is used when Role is not loaded or
                    // its RoleName is null.
                    if (user.Role != null)
                    {
                        if(user.Role.RoleName == null)
                        {
                            viewUserDto.RoleName = user.userRole.Name;
                        }
                        else
                        {
                            viewUserDto.RoleName = user.Role?.RoleName;
                        }
                    }
                    else
                    {
                        viewUserDto.RoleName = user.userRole.Name;
                    }
                    // Firm and address fields are copied from the resolved organization user, not
                    // from the user. Members of a firm therefore show the parent account's values.
                    viewUserDto.FirmName = organzationUser.FirmName;
                    viewUserDto.Country = organzationUser.Country;
                    viewUserDto.City = organzationUser.City;
                    viewUserDto.State = organzationUser.State;
                    viewUserDto.Suite = organzationUser.Suite;
                    viewUserDto.Street = organzationUser.Street;
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = viewUserDto,
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found.",
                    };
                }
            }
            catch (Exception)
            {
                // Here the exception detail is replaced with a fixed message, while most other
                // methods return ex.Message.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = "Server error! Something went wrong.",
                };
            }
        }

        /// <summary>
        /// Returns the tracked entity or null, with no ResponseType wrapping. Exceptions from the
        /// query reach the caller.
        /// </summary>
        public async Task<User?> GetUserAsync(Guid userId)
        {
            User? user = await _context.Users.FindAsync(userId);
            return user;
        }

        public async Task<ResponseType> ChangePassword(User user)
        {
            try
            {
                // Update marks every property of the given user as modified, attaching it if it is
                // not tracked. This writes whatever the caller put in Password and every other
                // field.
                _context.Users.Update(user);
                await _context.SaveChangesAsync();
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Password Updated successfully.",
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
            }
        }

        public async Task<ResponseType> GenerateTwoFactorEmailOtp(Guid userId, int otpCode)
        {
            using IDbContextTransaction transaction = _context.Database.BeginTransaction();
            try
            {
                User? user = await _context.Users.FindAsync(userId);

                Otp newOtpEntry = new()
                {
                    UserId = userId,
                    otp = otpCode,
                    For = OtpFor.Email
                };

                // The code is saved inside the open transaction. It becomes permanent only if the
                // email is sent and CommitAsync runs.
                _context.Otps.Add(newOtpEntry);
                await _context.SaveChangesAsync();
                string EmailBody = TwoFactorOtp.EmailTemplate(_config);
                // The template carries [[username]] and [[otpcode]] placeholders, filled with the
                // user's first name and the numeric code.
                EmailBody = EmailBody.Replace("[[username]]", user!.FirstName);
                EmailBody = EmailBody.Replace("[[otpcode]]", otpCode.ToString());
                bool isEmailSend = await _emailServices.SendEmailAsync(user.Email, "GarsaLia's 2FA Otp", EmailBody);
                if (!isEmailSend)
                {
                    // Rolling back removes the stored code, so a code that was never delivered
                    // cannot be verified later. The caller gets 409 instead of 200.
                    await transaction.RollbackAsync();
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Title = "Failed to send email! Please try again later.",
                    };
                }
                await transaction.CommitAsync();
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Otp sent."
                };
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
            }
        }

        public async Task<ResponseType> VerifyTwoFactorEmailOtp(Guid userId, int otpCode)
        {
            try
            {
                // Only the newest email code by CreatedAt counts. For example, if codes 1111 and
                // then 2222 were issued, submitting 1111 fails even while it is still within its
                // validity.
                Otp? latestOtp = await _context.Otps.Where(x => x.UserId == userId && x.For == OtpFor.Email)
                .OrderByDescending(x => x.CreatedAt).FirstOrDefaultAsync();
                // A missing code, a code that fails StillValid, and a wrong value all end in the
                // same 404 response below.
                if (latestOtp != null && latestOtp.StillValid())
                {
                    if (latestOtp.otp == otpCode)
                    {
                        User? user = await _context.Users.FindAsync(userId);

                        user.IsEmailAuth = true;
                        // Deletes every email code for the user, not just the matched one, so no
                        // earlier or used code can pass again. A single SaveChangesAsync writes
                        // the flag change and the deletions together.
                        _context.Otps.RemoveRange(await _context.Otps.Where(x => x.UserId == userId && x.For == OtpFor.Email).ToListAsync());
                        await _context.SaveChangesAsync();
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status200OK,
                            Title = "Email verified successfully",
                        };
                    }
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Otp not found."
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }

        public async Task<ResponseType> DisableTwoFactorEmailOtp(Guid userId, int otpCode)
        {
            using IDbContextTransaction transaction = _context.Database.BeginTransaction();
            try
            {
                User? user = await _context.Users.FindAsync(userId);

                // The code is stored under OtpFor.Email, the same channel the enabling flow uses.
                // The newest code from either generator is what both VerifyTwoFactorEmailOtp and
                // ConfirmDisableTwoFactorEmailOtp compare against.
                Otp newOtpEntry = new()
                {
                    UserId = userId,
                    otp = otpCode,
                    For = OtpFor.Email
                };

                _context.Otps.Add(newOtpEntry);
                await _context.SaveChangesAsync();
                string EmailBody = DisableTwoFactor.EmailTemplate(_config);
                EmailBody = EmailBody.Replace("[[username]]", user.FirstName);
                EmailBody = EmailBody.Replace("[[otpcode]]", otpCode.ToString());
                bool isEmailSend = await _emailServices.SendEmailAsync(user.Email, "GarsaLia's 2FA Disable Otp", EmailBody);
                if (!isEmailSend)
                {
                    await transaction.RollbackAsync();
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Title = "Failed to send email! Please try again later.",
                    };
                }
                await transaction.CommitAsync();
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Otp sent.",
                };
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
            }
        }

        public async Task<ResponseType> ConfirmDisableTwoFactorEmailOtp(Guid userId, int otp)
        {
            try
            {
                // Uses the same newest-code-by-CreatedAt lookup as VerifyTwoFactorEmailOtp.
                Otp? latestOtp = await _context.Otps.Where(x => x.UserId == userId && x.For == OtpFor.Email)
                .OrderByDescending(x => x.CreatedAt).FirstOrDefaultAsync();
                if (latestOtp != null && latestOtp.StillValid())
                {
                    if (latestOtp.otp == otp)
                    {
                        User? user = await _context.Users.FindAsync(userId);

                        // Clearing the flag and deleting all email codes are saved together, so
                        // after success no email code is left for the user.
                        user.IsEmailAuth = false;
                        _context.Otps.RemoveRange(await _context.Otps.Where(x => x.UserId == userId && x.For == OtpFor.Email).ToListAsync());
                        await _context.SaveChangesAsync();
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status200OK,
                            Title = "Two factor email authentication has been disabled.",
                        };
                    }
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Otp not found."
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }

        public async Task<ResponseType> GenerateTwoFactorPhoneOtp(Guid userId, int otpCode)
        {
            try
            {
                // Stores the phone code only. No transaction is used and nothing is sent from this
                // method, although the response title says the code was sent.
                Otp newOtpEntry = new()
                {
                    UserId = userId,
                    otp = otpCode,
                    For = OtpFor.Phone
                };

                _context.Otps.Add(newOtpEntry);
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Otp sent.",
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
            }
        }

        public async Task<ResponseType> VerifyTwoFactorPhoneOtp(Guid userId, int otpCode)
        {
            try
            {
                // Reads only phone-channel codes, so email codes never satisfy this check, and the
                // reverse is also true.
                Otp? latestOtp = await _context.Otps.Where(x => x.UserId == userId && x.For == OtpFor.Phone)
                .OrderByDescending(x => x.CreatedAt).FirstOrDefaultAsync();
                if (latestOtp != null && latestOtp.StillValid())
                {
                    if (latestOtp.otp == otpCode)
                    {
                        User? user = await _context.Users.FindAsync(userId);

                        user.IsPhoneAuth = true;
                        // On success, sets IsPhoneAuth and deletes all the user's phone codes in a
                        // single save.
                        _context.Otps.RemoveRange(await _context.Otps.Where(x => x.UserId == userId && x.For == OtpFor.Phone).ToListAsync());
                        await _context.SaveChangesAsync();
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status200OK,
                            Title = "Phone verified successfully.",
                        };
                    }
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Otp not found."
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }



        public async Task<ResponseType> SetNewProfile(SetNewProfileDto setNewProfileDto, Guid userId)
        {
            try
            {
                User? user = await _context.Users.FindAsync(userId);
                if(user == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "User not found.",
                    };
                }
                // Only users with Pending status can be activated. An active or other status user
                // gets 409, so a second activation attempt is refused.
                if(user.Status != UserStatuses.Pending)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Title = "User is not invited.",
                    };
                }
                // The password from the DTO is stored exactly as given, and the status moves from
                // Pending to Active in the same save.
                user.Password = setNewProfileDto.Password;
                user.Status = UserStatuses.Active;
                // UpdatedAt is set here explicitly, in UTC.
                user.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "User profile activated.",
                };
            }
            catch(Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
            }
        }

        public async Task<ResponseType> SetNewProfile(Guid userId)
        {
            try
            {
                // Role is included so its name can be read. Permissions are loaded by a separate
                // query below.
                User? user = await _context.Users.Include(u => u.Role)
                    .Where(x => x.Id == userId).FirstOrDefaultAsync();
                if (user != null)
                {
                    // This read-only preview uses the same Pending check as the activating
                    // overload, so it only returns data for invited users who have not yet
                    // activated.
                    if(user.Status != UserStatuses.Pending)
                    {
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status409Conflict,
                            Title = "User is not invited.",
                        };
                    }
                    // user is known to be non-null here, so parentId is ParentId when it is set
                    // and the user's own Id otherwise, as in GetUser.
                    Guid? parentId = (user == null || user.ParentId == null) ? user?.Id : user.ParentId;
                    User? organzationUser = await _context.Users.FindAsync(parentId);


                    ViewUserSetNewProfile viewUserDto = new();
                    _mapper.Map(user, viewUserDto);
                    // Unlike GetUser, there is no fallback to userRole, so RoleName is null when
                    // Role is not loaded.
                    viewUserDto.RoleName = user.Role?.RoleName;
                    viewUserDto.FirmName = organzationUser.FirmName;
                    viewUserDto.Country = organzationUser.Country;
                    viewUserDto.Street = organzationUser.Street;
                    viewUserDto.Suite = organzationUser.Suite;
                    viewUserDto.City = organzationUser.City;
                    viewUserDto.State = organzationUser.State;

                    // Loads the user's role with each permission and its AppService, so every
                    // permission can be named by the service it covers.
                    Role? role = await _context.Roles.Include(x => x.Permissions).ThenInclude(x => x.AppService)
                        .Where(x => x.Id == user.RoleId)
                        .FirstOrDefaultAsync();

                    List<ViewPermissionsSetNewProfile> list = new();
                    // If no role matches user.RoleId, Permissions stays at whatever the DTO
                    // initialises it to.
                    if (role != null)
                    {
                        foreach (var permission in role.Permissions)
                        {
                            // Flattens one permission row into a name plus its six action flags.
                            // For example, a permission on a service named Reports with only
                            // IsView true becomes an entry named Reports with just IsView set.
                            ViewPermissionsSetNewProfile viewPermissionsSetNewProfile = new()
                            {
                                Name = permission.AppService.Name,
                                IsCreate = permission.IsCreate,
                                IsDelete = permission.IsDelete,
                                IsView = permission.IsView,
                                IsUpdate = permission.IsUpdate,
                                IsExport = permission.IsExport,
                                IsImport = permission.IsImport
                            };
                            list.Add(viewPermissionsSetNewProfile);
                        }
                        viewUserDto.Permissions = list;
                    }
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = viewUserDto,
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "User not found.",
                    };
                }
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
            }
        }
    }
}
