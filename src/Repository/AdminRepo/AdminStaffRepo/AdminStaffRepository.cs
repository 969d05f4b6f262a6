/*
 * Manages staff accounts for an admin account. AddStaff inserts a Pending user under the caller's
 * top-level account, then emails a set-profile link carrying a JWT, and commits the insert only if
 * that email is sent. ViewAllStaff loads the top-level account with its children and their roles,
 * filters and pages them in memory, and returns paging metadata. UpdateStaff and DeleteStaff act
 * on one user found by id. AddStaff, DeleteStaff, UpdateStaff and ViewAllStaff catch their errors
 * and return a ResponseType whose StatusCode is an HTTP status value instead of throwing.
 */
using AutoMapper;
using DataLayer.Dtos.StaffDto;
using DataLayer.EmailConfigurations;
using DataLayer.Models;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using MimeKit;
using MailKit.Security;
using DataLayer.Utils.TokenClaims;
using DataLayer.Utils;
using DataLayer.Utils.Environment;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.AdminRepo.AdminStaffRepo
{
    /// <summary>
    /// Every method works through the one injected PrmsDbContext, so reads and writes within a call
    /// share the same change tracker.
    /// </summary>
    public class AdminStaffRepository : IAdminStaffRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IMapper _mapper;
        private readonly IConfiguration _config;
        private readonly IEmailServices _emailServices;
        private readonly IJwtToken _jwtToken;
        private readonly IMyEnvironment _environment;

        public AdminStaffRepository(PrmsDbContext context, IMapper mapper, IConfiguration config, IEmailServices emailServices,
            IJwtToken jwtToken, IMyEnvironment environment)
        {
            _context = context;
            _mapper = mapper;
            _config = config;
            _emailServices = emailServices;
            _jwtToken = jwtToken;
            _environment = environment;
        }

        //-----------------Add Staff---------------------
        public async Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId)
        {
            // The transaction is opened before the insert so the row written below stays
            // uncommitted until the email is sent; on an exception the using declaration disposes
            // it, and EF Core rolls back a transaction that was never committed.
            using var transaction = _context.Database.BeginTransaction();
            try
            {
                //Get login user
                User user = await _context.Users.FindAsync(userId);

                //Check who has login 
                Guid? parentId = user?.ParentId == null ? user?.Id : user?.ParentId;

                // Email uniqueness is checked against every user in the table, not just this
                // account's staff, and before anything is written.
                if (_context.Users.Any(x => x.Email == addStaffDto.Email))
                {

                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Title = "This email has already been taken."
                    };
                }

                // The role name is lowercased before comparing, so any casing of "adminstaff" in
                // the table matches.
                var adStaffRole = await _context.UserRoles.Where(x => x.Name.ToLower() == "adminstaff").FirstOrDefaultAsync();

                User newUser = new User();
                _mapper.Map(addStaffDto, newUser);
                // Staff always attach to the top-level account: a caller with no ParentId is that
                // account, so its own Id is used; otherwise its ParentId is used. Example: a staff
                // member whose ParentId is P invites someone, and the new user gets ParentId P,
                // not the inviter's Id.
                newUser.ParentId = parentId;
                newUser.RoleId = addStaffDto.RoleId;
                newUser.UserRoleId = adStaffRole.Id;
                newUser.Status = GarsaLia.Configurations.UserStatuses.Pending;
                _context.Users.Add(newUser);
                // The save runs inside the open transaction, so the rollback below can still
                // remove this row.
                await _context.SaveChangesAsync();

                //Generate Token
                string token = _jwtToken.GenerateToken(newUser);

                // The role name is looked up in Roles by the DTO's RoleId; if no role is found it
                // is null, and the template's role placeholder ends up empty.
                if (!await sendEmail(addStaffDto.FirstName, addStaffDto.Email, token, user.FirstName, (await _context.Roles.FindAsync(addStaffDto.RoleId))?.RoleName))
                {
                    await transaction.RollbackAsync();
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Title = "Failed to send email! Please try again later."
                    };
                }
                await transaction.CommitAsync();
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "User invited successfully."
                };
            }
            catch (Exception ex)
            {
                // The exception message is passed back as the Title.
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };

            }
        }

        //Logic to send Email for setting profile
        public async Task<bool> sendEmail(string receiverName, string email, string token, string senderName, string? roleName)
        {
            try
            {
                // The base URL is picked by environment from FrontApp:adminUrl or
                // FrontApp:devAdminUrl, and nothing inserts a '/' between it and
                // profile/setProfile, so the configured value has to supply one.
                string url = (_environment.IsProdEnv() ? _config["FrontApp:adminUrl"] : _config["FrontApp:devAdminUrl"]) + "profile/setProfile?token=" + token;

                string htmlContent = SetNewProfileTemplate.getSetNewProfileTemplate(_config);
                // Each [[...]] placeholder is swapped in turn; String.Replace with a null new
                // value removes the placeholder rather than throwing.
                htmlContent = htmlContent.Replace("[[receiverName]]", receiverName);
                htmlContent = htmlContent.Replace("[[senderName]]", senderName);
                htmlContent = htmlContent.Replace("[[href]]", url);
                htmlContent = htmlContent.Replace("[[rolename]]", roleName);

                // Only a true result from the email service counts as sent; a false result or any
                // exception makes AddStaff roll back.
                if (await _emailServices.SendEmailAsync(email, "Set New Profile", htmlContent))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false; // Return false in case of any exception
            }
        }


        //-----------------Delete Staff---------------
        public async Task<ResponseType> DeleteStaff(Guid staffId)
        {
            try
            {
                //Find user by Id
                User user = await _context.Users.FindAsync(staffId);
                // A missing id gives 404 rather than an exception.
                if (user != null)
                {
                    _context.Users.Remove(user);
                    await _context.SaveChangesAsync();

                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Deleted successfully"
                    };
                }
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "User not found"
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

        //-----------------Update Staff---------------
        public async Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto)
        {
            try
            {
                //Find user by id 
                User user = await _context.Users.FindAsync(updateStaffDto.Id);

                if (user != null)
                {

#pragma warning disable CS0618 // Type or member is obsolete
                    // Mapping onto the tracked entity found above lets the change tracker detect
                    // the changed properties, so no Update call is needed before saving.
                    _mapper.Map<UpdateStaffDto, User>(updateStaffDto, user);
#pragma warning restore CS0618 // Type or member is obsolete

                    // Passing true accepts all tracked changes once the save succeeds.
                    await _context.SaveChangesAsync(true);
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Staff updated successfully."
                    };
                }

                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Not found."
                };
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };

            }
        }

        //-------------------Get User By Async
        public async Task<User> GetUserAsync(Guid userId)
        {
            // FindAsync checks entities already tracked by this context before querying, and
            // returns null when no user has this id.
            return await _context.Users.FindAsync(userId);

        }



        //-----------------View All Staff--------------------
        public async Task<ResponseType> ViewAllStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone)
        {
            try
            {
                //Get Login User
                User user = await _context.Users.FindAsync(userId);

                //Check who has login 
                Guid? parentId = !user.ParentId.HasValue ? user.Id : user.ParentId;

                //Get the parents list include children
                var query = _context.Users.Where(x => x.Id == parentId).Include(u => u.Children).ThenInclude(c => c.Role);
                // Pages are zero-based: pageNo 0 skips nothing, and pageNo 2 with pageSize 10
                // skips 20.
                int skipCount = pageNo * pageSize;
                // From here on, filtering and paging run in memory over the loaded Children
                // collection, and the caller's own record is excluded.
                IEnumerable<User> staff = (await query.FirstOrDefaultAsync()).Children.Where(c => c.Id != userId);

                if (!string.IsNullOrEmpty(name))
                {
                    // Matching is case-insensitive substring matching on either first or last
                    // name; the email and phone filters below work the same way and combine with
                    // AND.
                    staff = staff.Where(x => x.FirstName.ToLower().Contains(name.ToLower()) || x.LastName.ToLower().Contains(name.ToLower()));
                }
                if (!string.IsNullOrEmpty(email))
                {
                    staff = staff.Where(c => c.Email.ToLower().Contains(email.ToLower()));
                }
                if (!string.IsNullOrEmpty(phone))
                {
                    staff = staff.Where(c => c.Phone.ToLower().Contains(phone.ToLower()));
                }
                // Newest first, then the page window is cut.
                var pageStaff = staff.OrderByDescending(x => x.CreatedAt).Skip(skipCount).Take(pageSize).ToList();
                // The total counts every filtered match, not just the current page, so the paging
                // figures cover the whole result.
                int totalCount = staff.Count();
                List<ViewStaffDto> staffDtos = new List<ViewStaffDto>();
                foreach (var item in pageStaff)
                {
                    var viewStaff = new ViewStaffDto();
#pragma warning disable CS0618 // Type or member is obsolete
                    _mapper.Map<User, ViewStaffDto>(item, viewStaff);
#pragma warning restore CS0618 // Type or member is obsolete
                    if (item.RoleId != null)
                    {
                        viewStaff.RoleName = item.Role.RoleName;
                    }
                    staffDtos.Add(viewStaff);
                }
                //Remove current user 
                staffDtos.RemoveAll(user => user.Id == userId);


                // Example: 25 matches, pageSize 10, pageNo 2 gives skip 20, hasNext false since 25
                // > 30 fails, hasPrev true, and totalPage = ceil(2.5) = 3.
                var hasNext = totalCount > (skipCount + pageSize);
                var hasPrev = pageNo > 0;

                int totalItems = totalCount;
                int totalPage = (int)Math.Ceiling((double)totalItems / pageSize);

                // An empty page returns 404, including a page number past the end when totalItems
                // is above zero.
                if (staffDtos.Count > 0)
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = new
                        {
                            hasNext,
                            hasPrev,
                            pageNo,
                            totalItems,
                            totalPage,
                            viewAllStaff = staffDtos.OrderByDescending(x => x.CreatedAt),

                        }
                    };
                }
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Data not found."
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
