/*
 * Backs the admin's own profile: reading it, editing it, issuing and checking two-factor OTPs,
 * first-time activation of invited users, and saving a password change. All methods share the
 * scoped EF Core context. GenerateTwoFactorOtp writes OTPs to the Otps table, and
 * VerifyTwoFactorOtp reads them back newest first, then flags the user's email or phone as
 * verified. The two SetNewProfile overloads are used in order: the first shows a pending user its
 * role and permissions, and the second stores the password and marks the user active. Most methods
 * turn failures into a 500 response carrying the exception message.
 */
using AutoMapper;
using DataLayer.Configurations;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.ProfileDto.ViewSetNewProfile;
using DataLayer.Dtos.UserDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Models;
using DataLayer.Utils;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.AdminRepo.AdminProfileRepo
{
public class  AdminProfileRepository:IAdminProfileRepository
{
    private readonly PrmsDbContext _context;
    private readonly IMapper _mapper;
    private readonly IEmailServices _emailServices;
    private readonly IConfiguration _config;
    public AdminProfileRepository(PrmsDbContext context, IMapper mapper, IEmailServices emailServices, IConfiguration config)
    {
        _context = context;
        _mapper = mapper;
        _emailServices = emailServices;
        _config = config;
    }

    /// <summary>
    /// FindAsync returns an entity this context already tracks without a query, else loads it by
    /// key, and gives null when no user has that id; its result can be changed and handed to
    /// ChangePassword.
    /// </summary>
    public async Task<User?> GetUserAsync(Guid userId)
    {
        return await _context.Users.FindAsync(userId);
    }
   
  
    
    public async Task<ResponseType> GetUser(Guid userId)
    {
        try
        {
            User? user = await _context.Users.Include(u=>u.Role).Include(u=>u.userRole)
               .Where(u => u.Id == userId).FirstOrDefaultAsync();
            // Resolves the account whose profile is shown: a top-level user (no ParentId) shows
            // itself, and a sub-user shows its parent. If no user matched, the id is null, the
            // second query finds nothing, and the result is 404.
            var userIdOrParentId = user != null && (user.ParentId == null) ? user?.Id : user?.ParentId;
            // The first query only serves to read ParentId; this second load replaces user with
            // the resolved account, again with both role navigations.
            user = await _context.Users.Include(u=>u.Role).Include(u=>u.userRole).FirstOrDefaultAsync(u => u.Id == userIdOrParentId);
            if (user != null)
            {
                var getUser = new ViewUserDto();            
                _mapper.Map(user,getUser);
                // RoleName prefers Role.RoleName and falls back to userRole.Name when Role is
                // missing or has no name.
                if(user.Role != null )
                {
                    if(user.Role.RoleName == null)
                    {
                        getUser.RoleName = user.userRole.Name;
                    }
                    else
                    {
                        getUser.RoleName = user.Role?.RoleName;
                    }
                    
                }
                else
                {
                    getUser.RoleName = user.userRole.Name;
                }
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Data found.",
                    Data = getUser
                };
            }
            else
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Data not found."
                };
            }
        }
        catch (Exception ex)
        {
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status500InternalServerError,
                Title = ex.Message
            };
        }
      
    }
    public async Task<ResponseType> UpdateProfile(UpdateUserDto updateUserDto, Guid userId)
    {
        try
        {
            // The user is found by the given id only; unlike GetUser, no parent resolution
            // happens, so a sub-user edits its own row.
            var user = await _context.Users.FindAsync(userId);
            if (user == null)
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "User not found."
                };
            }
            // AutoMapper copies the DTO's mapped members onto the tracked entity, so
            // SaveChangesAsync writes only the values that changed.
            _mapper.Map(updateUserDto, user);
            
            await _context.SaveChangesAsync();
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status200OK,
                Title = "User updated successfully."
            };
        }
        catch (Exception ex)
        {
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status500InternalServerError,
                Title = ex.Message
            };
        }           
    }
    
    
    public async Task<ResponseType> GenerateTwoFactorOtp(Guid userId, int otpCode, string type)
    {
        // The transaction spans the OTP insert and the email send, so a failed send rolls back the
        // stored OTP and no code remains stored without having been mailed.
        var transaction = _context.Database.BeginTransaction();
        try
        {
            var user = await _context.Users.FindAsync(userId);
            
            var otp = new Otp();
            otp.UserId = userId;
            otp.otp = otpCode;
            // Only "email", in any letter case, selects the email channel; every other type value
            // is stored as a phone OTP.
            if (type.ToLower() == "email")
            {
                otp.For = OtpFor.Email;
            }
            else
            {
                otp.For = OtpFor.Phone;
            }
            _context.Otps.Add(otp);
            await _context.SaveChangesAsync();
            
            if (type.ToLower() == "email")
            {
                // The template's [[username]] and [[otpcode]] placeholders are filled with the
                // user's first name and the numeric code.
                var emailBody = TwoFactorOtp.EmailTemplate(_config);
                emailBody = emailBody.Replace("[[username]]", user.FirstName);
                emailBody = emailBody.Replace("[[otpcode]]", otpCode.ToString());
                await _emailServices.SendEmailAsync(user.Email, "GarsaLia's 2FA Otp", emailBody);
            }
            else if (type.ToLower() == "phone")
            {
                 
            }
            
            // Commit comes after the send, so the OTP row becomes permanent only once the email
            // call has returned.
            await transaction.CommitAsync();
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status200OK,
                Title = "Otp sent."
            };
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status500InternalServerError,
                Title = ex.Message
            };
        }
        finally
        {
            // Dispose runs on every path, whether the transaction was committed or rolled back.
            transaction?.Dispose();
        }
    }
    public async Task<ResponseType> VerifyTwoFactorOtp(Guid userId, int otpCode, string type)
    {
        try
        {
            Otp? otp;
            if (type.ToLower() == "email")
            {
                 // Only the newest OTP for this user and channel is compared, so an earlier code
                 // stops matching as soon as a new one is generated.
                 otp = await _context.Otps.Where(x => x.UserId == userId && x.For ==OtpFor.Email)
                    .OrderByDescending(x => x.CreatedAt)
                    .FirstOrDefaultAsync();
            }
            else
            {
                otp = await _context.Otps.Where(x => x.UserId == userId && x.For == OtpFor.Phone)
                    .OrderByDescending(x => x.CreatedAt)
                    .FirstOrDefaultAsync();
            }
            // A missing OTP and a wrong code both give the same 404 response.
            if(otp != null && otp.otp == otpCode)
            {
                var user = await _context.Users.FindAsync(userId);
                // The flag set here mirrors the lookup above: "email" sets IsEmailAuth, and any
                // other type sets IsPhoneAuth.
                if (type.ToLower() == "email")
                {
                    user.IsEmailAuth = true;
                }
                else
                {
                    user.IsPhoneAuth = true;
                }
                
                await _context.SaveChangesAsync();
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = type + " verified successfully"
                };
            }
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status404NotFound,
                Title = "Otp not found."
            };
        }
        catch (Exception ex)
        {
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status500InternalServerError,
                Title = ex.Message
            };
        }
    }
    
    
    public async Task<ResponseType> SetNewProfile(Guid userId)
    {
        try
        {
            var user = await _context.Users.Include(x => x.Role).Where(x => x.Id == userId).FirstOrDefaultAsync();
            if (user != null)
            {
                // Only users still in Pending status may view this setup data; any other status
                // gets 409.
                if (user.Status != GarsaLia.Configurations.UserStatuses.Pending)
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Title = "User is not invited."
                    };
                }
                var viewUser = new ViewUserSetNewProfile();
                _mapper.Map(user,viewUser);
                viewUser.RoleName = user.Role.RoleName;
                // The role is loaded a second time to bring in its permissions and each
                // permission's AppService, whose name labels the entry.
                var role = await _context.Roles.Include(x => x.Permissions)
                    .ThenInclude(x => x.AppService).Where(x => x.Id == user.RoleId).FirstOrDefaultAsync();
                var permissions = new List<ViewPermissionsSetNewProfile>();
                if (role != null)
                {                    
                    foreach (var item in role.Permissions)
                    {
                        var permission = new ViewPermissionsSetNewProfile();
                        permission.Name = item.AppService.Name;
                        permission.IsCreate = item.IsCreate;
                        permission.IsDelete = item.IsDelete;
                        permission.IsView = item.IsView;
                        permission.IsUpdate = item.IsUpdate;
                        permission.IsExport = item.IsExport;
                        permission.IsImport = item.IsImport;
                        permissions.Add(permission);
                    }
                    // Permissions stay at the DTO's default when the role query finds nothing.
                    viewUser.Permissions = permissions;
                }
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Data found.",
                    Data = viewUser
                };                
            }
            else
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "User not found."
                };
            }
        }
        catch (Exception ex)
        {
            return new ResponseType()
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
            var user = await _context.Users.FindAsync(userId);
            if (user != null)
            {
                // This overload checks no status, so any existing user is set Active; the password
                // is stored exactly as the DTO carries it.
                user.Password = setNewProfileDto.Password;
                user.Status = GarsaLia.Configurations.UserStatuses.Active;
                user.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "User profile activated."
                };
            }
            else
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "User not found."
                };
            }
        }
        catch (Exception ex)
        {
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status500InternalServerError,
                Title = ex.Message
            };
        }
    }
    public async Task<ResponseType> ChangePassword(User user)
    {
        try
        {
            // Update marks every property of the passed user as modified, so all its columns are
            // written. The caller must pass a fully populated entity, such as one from
            // GetUserAsync, or missing values overwrite stored ones.
            _context.Users.Update(user);
            await _context.SaveChangesAsync();
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status200OK,
                Title = "Password Updated successfully."
            };
        }
        catch (Exception ex)
        {
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status500InternalServerError,
                Title = ex.Message
            };
        }
    }
}
}
