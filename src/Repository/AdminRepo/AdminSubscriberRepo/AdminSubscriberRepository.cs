/*
 * Carries out an administrator's work on subscriber accounts, which are users whose role is named
 * "organization": paged searching, inviting, deleting, status changes, package end-date changes
 * and profile edits. Every public operation except the user lookup and the placeholder helper
 * returns a ResponseType that pairs an HTTP status code with a title, and most turn exceptions
 * into a 500 whose title is the exception message. Inviting runs in a database transaction that is
 * committed only after the invitation email is sent. The subscriber listing and the package update
 * both treat the most recently created payment as the current package.
 */
using AutoMapper;
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.EmailConfigurations;
using DataLayer.Utils;
using DataLayer.Utils.Environment;
using DataLayer.Utils.TokenClaims;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;


namespace DataLayer.Repository.AdminRepo.AdminSubscriberRepo
{
    /// <summary>
    /// All work goes through one injected PrmsDbContext, so changes made by one method are saved
    /// only by that method's own SaveChangesAsync call.
    /// </summary>
    public class AdminSubscriberRepository : IAdminSubscriberRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IMapper _mapper;
        private readonly IEmailServices _emailServices;
        private readonly IConfiguration _config;
        private readonly IJwtToken _jwtToken;
        private readonly IMyEnvironment _environment;
        /// <summary>
        /// The services are supplied by the caller and stored unchanged; nothing is read from them
        /// until a method runs.
        /// </summary>
        public AdminSubscriberRepository(PrmsDbContext context, IMapper mapper, IEmailServices emailServices, IConfiguration config, IJwtToken jwtToken, IMyEnvironment environment)
        {
            _context = context;
            _mapper = mapper;
            _emailServices = emailServices;
            _config = config;
            _jwtToken = jwtToken;
            _environment = environment;
        }
        /// <summary>
        /// Builds one filtered query, reads one page of it plus the page's staff, and wraps the
        /// mapped rows with paging figures; userId plays no part in the query.
        /// </summary>
        public async Task<ResponseType> GetAllSubscribers(Guid userId, int pageNo, int pageSize, string? firstName, string? lastName, string? phone, string? email, UserStatuses? status)
        {
            try
            {
                // Payments are loaded with each user because the expiry flag below is computed in
                // memory from them.
                var query = _context.Users.Include(u => u.payments).Where(x => x.userRole.Name=="organization");
                if (!string.IsNullOrEmpty(firstName))
                    query = query.Where(x => x.FirstName.ToLower().Contains(firstName.ToLower()));
                if (!string.IsNullOrEmpty(lastName))
                    query = query.Where(x => x.LastName.ToLower().Contains(lastName.ToLower()));
                // A single phone term matches either the phone number or the country code.
                if (!string.IsNullOrEmpty(phone))
                    query = query.Where(x => x.Phone.ToLower().Contains(phone.ToLower()) || x.CountryCode.ToLower().Contains(phone.ToLower()));
                if (!string.IsNullOrEmpty(email))
                    query = query.Where(x => x.Email.ToLower().Contains(email.ToLower()));
                
                if (status.HasValue)
                    query = query.Where(x => x.Status == status);

                // An empty filter result returns 404 here, before any paging is done.
                if(query?.Any() == false)
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                }
                // pageNo is zero-based: pageNo 2 with pageSize 10 skips 20 rows and takes rows 21
                // to 30.
                int offset = pageNo * pageSize;
                var queryResp = await query.OrderByDescending(x => x.CreatedAt).Skip(offset).Take(pageSize).ToListAsync();
                // The count is taken over the filtered query without Skip/Take, so it is the total
                // of matches, not the size of this page.
                int totalItems = query.Count();

                var parentIds = queryResp.Select(x => x.Id).ToList();
                // Staff for the whole page are read in one query and split per subscriber in
                // memory below. The ParentId check excludes null parents before .Value is read.
                var staffMembers = _context.Users.Where(x => x.userRole.Name.Equals("staff") && x.ParentId != default && parentIds.Contains(x.ParentId.Value)).ToList();
                var response = queryResp.Select(user =>
                {
                    var userDto = new ViewAllSubscribersDto();
                    _mapper.Map(user, userDto);
                    // The latest payment by CreatedAt counts as the current package; a subscriber
                    // with no payments is reported as expired.
                    var activePayment = user.payments.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                    if (activePayment != null)
                    {
                        userDto.isPackegeExpired = activePayment.EndDate < DateTime.Now ? true : false;
                    }
                    else
                    {
                        userDto.isPackegeExpired = true;
                    }
                    userDto.StaffMembers = staffMembers
                        .Where(z => z.ParentId.Equals(user.Id))
                        .Select(staff => new StaffMembersDto
                        {
                            FirstName = staff.FirstName,
                            LastName = staff.LastName,
                            Email = staff.Email,
                            Phone = staff.Phone
                        }).ToArray();
                    
                    return userDto;
                }).ToList();

                // With 45 matches, pageNo 2 and pageSize 10: 45 > 30 gives hasNextPage true, and
                // Ceiling(4.5) gives totalPages 5.
                bool hasNextPage = totalItems > (offset + pageSize);
                bool hasPreviousPage = pageNo > 0;
                int filteredItems = totalItems;
                int totalPages = (int)Math.Ceiling((double)filteredItems / pageSize);

                // A page number past the last page gives an empty list, which falls through to 404
                // even though matches exist.
                if (response.Count > 0)
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = new
                        {
                            hasNextPage,
                            hasPreviousPage,
                            currentPage = pageNo,
                            filteredItems,
                            totalPages,
                            items = response.OrderByDescending(x => x.CreatedAt)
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

        /// <summary>
        /// Returns null when no user has this id.
        /// </summary>
        public async Task<User?> GetUserAsync(Guid userId)
        {
            return await _context.Users.FindAsync(userId);
        }
        /// <summary>
        /// Adds the two default placeholders, "Name" and "Case No", for the given user and saves
        /// them at once. Exceptions are only printed, so a failure here does not reach the caller.
        /// </summary>
        public async Task CreateDefaultPlaceHoldersForUser(Guid userId)
        {
            try {
                List<string> defaultPlaceHolders = new List<string>
                {
                   "Name","Case No"
                };
                foreach (string placeHolder in defaultPlaceHolders)
                {
                    var placeHolderEntity = new PlaceHolder
                    {
                        Name = placeHolder,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow,
                        UserId = userId,
                        IsDefault = true,
                    };
                    _context.PlaceHolders.Add(placeHolderEntity);
                }
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Deletes a subscriber together with its direct children in one save; the children are
        /// loaded so that they can be removed explicitly.
        /// </summary>
        public async Task<ResponseType> DeleteSubscriber(Guid subscriberId)
        {
            try
            {
                var user = await _context.Users
                .Include(u => u.Children) // Ensure children are loaded
                .SingleOrDefaultAsync(u => u.Id == subscriberId);

                if (user == null)
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Subscriber not found."
                    };
                }
                // ToList copies the collection so that removing children does not change the list
                // being iterated.
                foreach (var child in user.Children.ToList())
                {
                    _context.Users.Remove(child);
                }
                _context.Users.Remove(user);
                await _context.SaveChangesAsync();
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Subscriber deleted successfully."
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

        /// <summary>
        /// Creates an invited subscriber under the organization role, adds its default placeholders
        /// and emails a set-password link. All of this runs in one transaction that is committed
        /// only when the email succeeds.
        /// </summary>
        public async Task<ResponseType> AddSubscriber(AddSubscriberDto addSubscriberDto)
        {
            ResponseType response = new ResponseType();
            // The logged-in user is read before the transaction because their first name is used
            // as the sender name in the email. If that user is not found, reading the name throws
            // and the catch rolls back.
            var userId = _jwtToken.ExtractUserId();
            var loggedInUser = await _context.Users.FindAsync(userId);

            using (var tran = await _context.Database.BeginTransactionAsync())
            {
                try
                {
                    // An email already used by any user, of any role, gives 409. Returning inside
                    // the using block disposes the transaction without committing it.
                    if (_context.Users.Any(x => x.Email == addSubscriberDto.Email))
                    {
                        response.StatusCode = StatusCodes.Status409Conflict;
                        response.Title = "This email has already been taken.";
                        return response;
                    }

                    var newSubscriber = new User();
                    _mapper.Map(addSubscriberDto, newSubscriber);
                    var organizationRole = await _context.UserRoles.Where(x => x.Name.ToLower() == "organization").FirstOrDefaultAsync();
                    
                    // If no role named "organization" exists, this line throws, the catch rolls
                    // back and the caller gets a 500.
                    newSubscriber.UserRoleId = organizationRole.Id;
                    newSubscriber.Status = UserStatuses.Invited;
                    _context.Users.Add(newSubscriber);
                    // The helper calls SaveChangesAsync itself, so the new user and its
                    // placeholders are written inside the open transaction before the save that
                    // follows.
                    await CreateDefaultPlaceHoldersForUser(newSubscriber.Id);

                    await _context.SaveChangesAsync();

                    // The token is generated from the saved user and then travels in the email
                    // link.
                    var token = _jwtToken.GenerateToken(newSubscriber);
                    var emailRes =  (newSubscriber != null ? await sendEmail(newSubscriber.FirstName, newSubscriber.Email, token, loggedInUser.FirstName) : false);

                    if (!emailRes)
                    {
                        // Rolling back removes the user and placeholders already saved in this
                        // transaction, so a failed email leaves no account behind.
                        await tran.RollbackAsync();
                        response.StatusCode = StatusCodes.Status409Conflict;
                        response.Title = "Failed to send email! Please try again later.";
                        return response;
                    }

                    await tran.CommitAsync();

                    response.StatusCode = StatusCodes.Status200OK;
                    response.Title = "Subscriber invited successfully.";
                    return response;
                }

                catch (Exception ex)
                {
                    await tran.RollbackAsync();
                    response.StatusCode = StatusCodes.Status500InternalServerError;
                    response.Title = ex.Message;
                    return response;
                }
            }

        }

        /// <summary>
        /// Fills the set-new-profile template and sends it, returning false instead of throwing on
        /// any error so that AddSubscriber can roll back.
        /// </summary>
        private async Task<bool> sendEmail(string userName, string email, string token, string senderName)
        {
            try
            {
                // The production or development front-end URL is chosen by environment and the
                // set-password path with the token is appended to it.
                var href = (_environment.IsProdEnv() ? _config["FrontApp:url"] : _config["FrontApp:devUrl"]) + $"auth/set-password?token={token}";
                var template = SetNewProfileTemplate.getSetNewProfileTemplate(_config);
                // The template's four placeholder markers are each replaced with their value, and
                // the role name is always "Admin".
                template = template.Replace("[[receiverName]]", userName);
                template = template.Replace("[[senderName]]", senderName);
                template = template.Replace("[[href]]", href);
                template = template.Replace("[[rolename]]", "Admin");

                if (await _emailServices.SendEmailAsync(email, "Set New Profile", template)) { return true; }
                else { return false; }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets any user's status by id, without a role check, and builds the title from the enum
        /// name, so Invited gives "User has been Invited".
        /// </summary>
        public async Task<ResponseType> UpdateSubscriberStatus(UserStatuses userStatus,Guid userId)
        {
            try
            {
                var user = await _context.Users.Where(x => x.Id == userId).FirstOrDefaultAsync();
                if (user == null)
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "User not found."
                    };
                }
                user.Status = userStatus;
                await _context.SaveChangesAsync();

                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "User has been "+userStatus.ToString()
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

        /// <summary>
        /// Changes the end date of the newest payment, using the same latest-by-CreatedAt rule as
        /// the subscriber listing's expiry flag.
        /// </summary>
        public async Task<ResponseType> UpdateSubscriberPackage(string type, int days, Guid userId)
        {
            try
            {
                var activePackage = await _context.Payments
                    .Where(p => p.UserId == userId)
                    .OrderByDescending(p => p.CreatedAt)
                    .FirstOrDefaultAsync();
                if (activePackage != null)
                {
                    // "expire" sets the end date to one day before now, so the listing's
                    // EndDate-before-now test marks the package expired.
                    if (type == "expire")
                    {
                        activePackage.EndDate = DateTime.UtcNow.AddDays(-(1));
                    }
                    // Both "extend" and "decrease" add days as given, so the sign of days sets the
                    // direction: an end date 30 days away with days = -5 ends up 25 days away.
                    if (type == "extend")
                    {
                        activePackage.EndDate = activePackage.EndDate.AddDays(days);
                    }
                    if (type == "decrease")
                    {
                        activePackage.EndDate = activePackage.EndDate.AddDays(days);
                    }
                    // Any other type changes nothing, but the save still runs and the method still
                    // reports 200.
                    await _context.SaveChangesAsync();
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Package updated."
                    };
                }
                // A user with no payments gets 409, not 404.
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status409Conflict,
                    Title = "No package found."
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

        /// <summary>
        /// Copies the DTO onto the tracked user, so SaveChangesAsync writes only the fields the
        /// mapping changed.
        /// </summary>
        public async Task<ResponseType> UpdateSubscriberProfile(UpdateSubscriberDto updateSubscriberDto, Guid userId)
        {
            try
            {
                var existingUser = await _context.Users.FindAsync(userId);
                if (existingUser == null) {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "User not found."
                    };
                }
                _mapper.Map(updateSubscriberDto, existingUser);

                var rows = await _context.SaveChangesAsync();
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "User updated successfully."
                };
            }

            catch (Exception ex) { 
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }

        }

    }
}
