/*
 * Manages staff accounts that belong to a parent user: it invites new staff, lists them with
 * filters and paging, updates and deletes them, and resends set-profile emails. Users form groups,
 * where a user with no ParentId is the root and staff created by any group member get that root as
 * ParentId. Invitation emails carry a link built from the front-end URL for the current
 * environment plus a JWT generated for the invitee. Most public methods catch every exception and
 * return a ResponseType with status 500 and the exception message instead of throwing. AddStaff
 * wraps the insert and the email in one transaction, so a failed send leaves no new user.
 */
using AutoMapper;
using DataLayer.Dtos.StaffDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Models;
using DataLayer.Utils;
using DataLayer.Utils.Environment;
using DataLayer.Utils.TokenClaims;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;

namespace DataLayer.Repository.StaffRepo
{
    public class StaffRepository : IStaffRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IMapper _mapper;
        private readonly IEmailServices _emailServices;
        /// <summary>
        /// Supplies the FrontApp:url and FrontApp:devUrl values for email links and is passed to
        /// the template builders.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly IJwtToken _jwtToken;
        /// <summary>
        /// Decides whether email links use the production or the development front-end URL.
        /// </summary>
        private readonly IMyEnvironment _environment;
        public StaffRepository(PrmsDbContext context, IMapper mapper, IEmailServices emailServices, IConfiguration config, IJwtToken jwtToken, IMyEnvironment environment)
        {
            _context = context;
            _mapper = mapper;
            _emailServices = emailServices;
            _config = config;
            _jwtToken = jwtToken;
            _environment=environment;
        }
        /// <summary>
        /// Loads the user with userRole included before generating the token, then sends the
        /// shorter resend template, which fills only the receiver name and link. It returns 409
        /// when the email service reports failure and 200 on success.
        /// </summary>
        public async Task<ResponseType> ResendEmail(Guid userId)
        {
            try
            {
                User? user = await _context.Users.Include(u => u.userRole).Where(u => u.Id == userId).FirstOrDefaultAsync();
                string token = _jwtToken.GenerateToken(user);
                // Both catch blocks return the same 500 response; the outer one covers the query
                // and token generation.
                try {
                    // The path is appended directly to the configured URL, so that value must end
                    // with a slash, giving "<url>profile/setProfile?token=<token>".
                    string href = ((_environment.IsProdEnv()) ? _config["FrontApp:url"] : _config["FrontApp:devUrl"]) + "profile/setProfile?token=" + token;
                    string template = ResendStaffEmail.SendStaffEmail(_config);
                    template = template.Replace("[[receiverName]]",user.FirstName);
                    template = template.Replace("[[href]]",href);
                    if (!await _emailServices.SendEmailAsync(user.Email, "Set New Profile", template))
                    {
                        return new ResponseType
                        {
                            StatusCode = (int)HttpStatusCode.Conflict,
                            Title = "Failed to send email! Please try again later."
                        };
                    }
                    return new ResponseType
                    {
                        StatusCode = (int)HttpStatusCode.OK,
                        Title = "Email sent successfully."
                    };
                }
                catch(Exception ex)
                {
                    return new ResponseType
                    {
                        StatusCode = (int)HttpStatusCode.InternalServerError,
                        Title =  ex.Message
                    };
                }
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = (int)HttpStatusCode.InternalServerError,
                    Title = ex.Message 
                };
            }
        }
        
        /// <summary>
        /// Creates a Pending staff user under the caller's group with the requested role, then
        /// emails an invitation; success needs both the save and the send.
        /// </summary>
        public async Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId)
        {
            // Returns before CommitAsync, whether the duplicate-email exit or the catch block,
            // dispose the transaction uncommitted, which rolls it back.
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                User? userInfo = await _context.Users.FindAsync(userId);
                // Resolves the group root: a caller with no ParentId yields the caller's own Id,
                // and a caller with ParentId P yields P, so staff always hang directly off the
                // root.
                var parentId = (userInfo == null || !userInfo.ParentId.HasValue) ? userInfo?.Id : userInfo?.ParentId;
                
                // Check email already exists.
                if(_context.Users.Any(x => x.Email == addStaffDto.Email))
                {
                    return new ResponseType()
                    {
                        StatusCode = (int)HttpStatusCode.Conflict,
                        Title = "This email has already been taken."
                    };
                };
                
                // Add user role for normal login.
                UserRole userRole = await _context.UserRoles.Where(x => x.Name.ToLower() == "staff").FirstOrDefaultAsync();
                // The role may be missing; its null name then reaches the template, where Replace
                // with null removes the placeholder.
                Role role = await _context.Roles.FindAsync(addStaffDto.RoleId);
                User user = new User();
                // Mapping runs first so the explicit assignments below override anything it set
                // for ParentId, RoleId, UserRoleId and Status.
                _mapper.Map(addStaffDto, user);
                user.ParentId = parentId;
                user.RoleId = addStaffDto.RoleId;
                // The "staff" UserRole is matched case-insensitively by name; if none exists this
                // line throws and the caller gets a 500.
                user.UserRoleId = userRole.Id;
                // Users stay Pending until activated; UpdateStaff resends the invitation to any
                // user whose status is not Active.
                user.Status = UserStatuses.Pending;

                _context.Users.Add(user);
                // The row is written inside the open transaction before the token is made, but
                // stays uncommitted until the email succeeds.
                await _context.SaveChangesAsync();

                var token = _jwtToken.GenerateToken(user);
                
                // The sender name shown in the email is the caller's first name, not the group
                // root's.
                bool emailSent = await sendEmail(addStaffDto.FirstName, addStaffDto.Email, token, userInfo.FirstName, role?.RoleName);
                if (!emailSent)
                {    
                    await transaction.RollbackAsync();
                    return new ResponseType
                    {
                        StatusCode = (int)HttpStatusCode.Conflict,
                        Title = "Failed to send email! Please try again later."
                    };
                }

                await transaction.CommitAsync();
                
                return new ResponseType
                {
                    StatusCode = (int)HttpStatusCode.OK,
                    Title = "User invited successfully."
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = (int)HttpStatusCode.InternalServerError,
                    Title = ex.Message
                };
            }
        }
        /// <summary>
        /// Loads the caller's group root with its Children and their Role, then filters, sorts and
        /// pages those children in memory. pageNo is zero-based and every text filter is a
        /// case-insensitive substring match, combined with AND.
        /// </summary>
        public async Task<ResponseType> ViewStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone, string role = null!, int? status = null)
        {
            try
            {
                User user = await _context.Users.FindAsync(userId);
                // Same root resolution as in AddStaff, so staff and root callers see the same
                // list.
                var parentId = !user.ParentId.HasValue ? user.Id : user.ParentId;

                var query = _context.Users
                                     .Where(x => x.Id == parentId)
                                     .Include(u => u.Children)
                                     .ThenInclude(c => c.Role);

                // With pageNo 2 and pageSize 10 the first 20 matches are skipped.
                int skipCount = (pageNo * pageSize);

                // The root itself is never among its own Children, and all following filters run
                // on this loaded collection rather than in the database.
                IEnumerable<User> result = (await query.FirstOrDefaultAsync()).Children;

                // Apply list view filter.
                if (!string.IsNullOrEmpty(name))
                {
                    result = result.Where(x => x.FirstName.ToLower().Contains(name.ToLower()) || x.LastName.ToLower().Contains(name.ToLower()));
                }
                if (!string.IsNullOrEmpty(email))
                {
                    result = result.Where(c => c.Email.ToLower().Contains(email.ToLower()));
                }
                if (!string.IsNullOrEmpty(phone))
                {
                    result = result.Where(c => c.Phone.ToLower().Contains(phone.ToLower()));
                }
                if (!string.IsNullOrEmpty(role))
                {
                    result = result.Where(c => c.Role != null && c.Role.RoleName.ToLower().Contains(role.ToLower()));
                }
                // A status value not defined in UserStatuses leaves the list unfiltered instead of
                // returning nothing.
                if (status.HasValue && Enum.IsDefined(typeof(UserStatuses), status))
                {
                    result = result.Where(c => (int)c.Status == status.Value);
                }

                // Removes the caller from the list, which matters when the caller is a staff
                // member listed among the root's children.
                result = result.Where(x => x.Id != userId);
                var staff = result.OrderByDescending(x => x.CreatedAt).Skip(skipCount).Take(pageSize).ToList();
                // Counts all filtered matches before paging; result is a lazy sequence, so the
                // filters run again here.
                int staffCount = result.Count();

                List<ViewStaffDto> userResult = new List<ViewStaffDto>();

                foreach (User staffMember in staff)
                {
                    ViewStaffDto staffDto = new ViewStaffDto();

                    _mapper.Map(staffMember, staffDto);
                    // RoleName comes from the Role navigation loaded by ThenInclude above.
                    if (staffMember.RoleId != null)
                    {
                        staffDto.RoleName = staffMember.Role!.RoleName;
                    }
                    userResult.Add(staffDto);
                }
                userResult.RemoveAll(user=>user.Id == userId);
                // Example: staffCount 25, pageNo 1, pageSize 10 skips 10, hasNextPage is 25 > 20,
                // true, and totalPages is ceil(2.5) = 3.
                bool hasNextPage = staffCount > skipCount + pageSize;
                bool hasPreviousPage = pageNo > 0;
                int totalPages = (int)Math.Ceiling((double)staffCount / pageSize);
                // An empty page, including one past the last page, returns 404 instead of an empty
                // list.
                if (userResult.Count > 0)
                {
                    return new ResponseType
                    {
                        StatusCode = (int)HttpStatusCode.OK,
                        Title = "Data found.",
                        Data = new
                        {
                            hasNextPage,
                            hasPreviousPage,
                            pageNo,
                            staffCount,
                            totalPages,
                            userResult = userResult.OrderByDescending(x => x.CreatedAt)
                        }
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = (int)HttpStatusCode.NotFound,
                        Title = "Data not found."
                    };
                }
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = (int)HttpStatusCode.InternalServerError,
                    Title = ex.Message
                };
            }
        }
        /// <summary>
        /// Deletes the user with the given id outright, returning 404 when no such user exists.
        /// </summary>
        public async Task<ResponseType> DeleteStaff(Guid staffId)
        {
            try
            {
                User? user = await _context.Users.FindAsync(staffId);

                if (user != null)
                {
                    _context.Users.Remove(user);
                    await _context.SaveChangesAsync();
                    return new ResponseType
                    {
                        StatusCode = (int)HttpStatusCode.OK,
                        Title = "Deleted successfully"
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = (int)HttpStatusCode.NotFound,
                        Title = "User not found"
                    };
                } 
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = (int)HttpStatusCode.InternalServerError,
                    Title = ex.Message
                };
            }       
        }
        /// <summary>
        /// Returns null when no user has this id.
        /// </summary>
        public async Task<User?> GetUserAsync(Guid userId)
        {
            return await _context.Users.FindAsync(userId);
        }
        /// <summary>
        /// The caller comes from the token claims, and the target is found only within the caller's
        /// group.
        /// </summary>
        public async Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto)
        {
            try
            {
                Guid userId = _jwtToken.ExtractUserId();
                User? userInfo = await _context.Users.FindAsync(userId);
                
                var parentId = (userInfo != null && userInfo.ParentId.HasValue) ? userInfo?.ParentId : userInfo?.Id;
                // (ParentId ?? Id) == parentId matches both the root and its staff. Example: for
                // root R and staff S with ParentId R, a caller S resolves to R, and both S and R
                // pass the test.
                User? user = await _context.Users.Include(user => user.userRole).Where(user => user.Id == updateStaffDto.Id && (user.ParentId ?? user.Id) == parentId).FirstOrDefaultAsync();
                
                if (user != null)
                {
                    // Maps onto the tracked entity, so the changes are written by the
                    // SaveChangesAsync call below.
                    _mapper.Map(updateStaffDto,user);
                    var role = await _context.Roles.FindAsync(user.RoleId);
                    // Every update of a non-Active user sends a fresh invitation; the send result
                    // is ignored and the update is saved regardless.
                    if (user.Status != UserStatuses.Active)
                    {
                        //send mail
                        var jwtToken = _jwtToken.GenerateToken(user);
                        await sendEmail(user.FirstName, user.Email, jwtToken, userInfo.FirstName, role?.RoleName);
                    }

                    // The true argument accepts all tracked changes once the save succeeds.
                    await _context.SaveChangesAsync(true);

                    return new ResponseType
                    {
                        StatusCode = (int)HttpStatusCode.OK,
                        Title = "Staff updated successfully."
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = (int)HttpStatusCode.NotFound,
                        Title = "Not found."
                    };
                }
            }
            catch (Exception ex)
            {
                // The message is also written to the console before the 500 response is returned.
                Console.WriteLine(ex.Message);
                return new ResponseType
                {
                    StatusCode = (int)HttpStatusCode.InternalServerError,
                    Title = ex.Message
                };
            }
        }
        /// <summary>
        /// Fills the set-profile template with receiver, sender, link and role name and sends it,
        /// returning false rather than throwing on any failure, including template or configuration
        /// errors.
        /// </summary>
        public async Task<bool> sendEmail(string userName, string email, string token, string senderName, string roleName)
        {
            try
            {
                var href = ((_environment.IsProdEnv()) ? _config["FrontApp:url"] : _config["FrontApp:devUrl"])+"profile/setProfile?token=" + token;
                var template = SetNewProfileTemplate.getSetNewProfileTemplate(_config);
                template = template.Replace("[[receiverName]]", userName);
                template = template.Replace("[[senderName]]", senderName);
                template = template.Replace("[[href]]", href);
                // Placeholder names are matched case-sensitively, so the template must spell them
                // exactly as written here.
                template = template.Replace("[[rolename]]", roleName);
                bool result = await _emailServices.SendEmailAsync(email, "Set New Profile", template);
                if (result)
                {
                    return true;
                }
                return false;
            }
            catch(Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the whole file at the given path; unlike the other methods it does not catch
        /// errors, so a missing file throws to the caller.
        /// </summary>
        public string GetEmailTemplate(string filePath)
        {
            return System.IO.File.ReadAllText(filePath);
        }
    }
}
