/*
 * Creates, renames, deletes and lists placeholders that belong to an agency, reporting each result
 * as a ResponseType with an HTTP status code. Ownership resolves from a user's ParentId when set,
 * otherwise from the user's own id. Creation stores that id as UserId and the paged listing
 * filters on it. Placeholders flagged IsDefault are protected: delete answers 409 and update
 * answers 403. Exceptions inside the ResponseType methods are caught and returned as 500 with the
 * exception message.
 */
using AutoMapper;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Utils;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.PlaceHolderRepo
{
    public class PlaceHolderRepository : IPlaceHolderRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IMapper _mapper;
        public PlaceHolderRepository(PrmsDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }
        /// <summary>
        /// The mapper first copies the DTO onto a new entity. CreatedById and UserId are then set
        /// explicitly, so any value the mapping put there is replaced. The agency id goes in UserId
        /// and the requesting user goes in CreatedById. The single save runs in a transaction that
        /// commits after the save and rolls back in the catch.
        /// </summary>
        public async Task<ResponseType> CreatePlaceHolder(CreatePlaceHolderDto createPlaceHolderDto)
        {
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    // fetch userdetails
                    var getUser = await _context.Users.FindAsync(createPlaceHolderDto.UserId);
                    // placeholder need to be linked to the agency not users.
                    var agencyId = getUser.ParentId.HasValue ? getUser.ParentId : getUser.Id;

                    // initializing new object
                    var placeHolderObj = new GarsaLia.Models.PlaceHolder() { };

                    // saving the data
                    _mapper.Map(createPlaceHolderDto, placeHolderObj);
                    placeHolderObj.CreatedById = createPlaceHolderDto.UserId;
                    // The conditional above yields a value in both branches, so .Value does not
                    // throw.
                    placeHolderObj.UserId = agencyId.Value;
                    _context.PlaceHolders.Add(placeHolderObj);
                    await _context.SaveChangesAsync();
                    transaction.Commit();
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Placeholder created.",
                        Data = placeHolderObj
                    };
                    return response;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status500InternalServerError,
                        Title = ex.Message
                    };
                    return response;
                }
            }
        }
        /// <summary>
        /// Returns FindAsync's result directly: null when no user has the id. Exceptions are not
        /// caught here, unlike the ResponseType methods.
        /// </summary>
        public async Task<GarsaLia.Models.User> GetUserAsync(Guid userId)
        {
            return await _context.Users.FindAsync(userId);
        }
        /// <summary>
        /// Hard delete: the row is removed from the table. A default placeholder is refused with
        /// 409 before anything changes, and an unknown id gives 404.
        /// </summary>
        public async Task<ResponseType> DeletePlaceHolderById(Guid placeholderId)
        {
            try
            {
                var getPlaceHolder = await _context.PlaceHolders.FindAsync(placeholderId);
                if (getPlaceHolder != null)
                {
                    if(getPlaceHolder.IsDefault==true){
                        var resp = new ResponseType()
                        {
                            StatusCode = StatusCodes.Status409Conflict,
                            Title = "Cannot delete the default placeholders."
                        };
                        return resp;
                    }
                    _context.Remove(getPlaceHolder);
                    await _context.SaveChangesAsync();
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Placeholder removed successfully."
                    };
                    return response;
                }
                else
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No such placeholder found with the provided id."
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                var response = new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
                return response;
            }
        }
        /// <summary>
        /// Only Name and UpdatedAt change. FindAsync returns a tracked entity, so SaveChangesAsync
        /// writes both fields without an explicit Update call.
        /// </summary>
        public async Task<ResponseType> UpdatePlaceHolderById(UpdatePlaceHolderDto updatePlaceHolderDto)
        {
            try
            {
                // fetch the placeholder
                var getPlaceHolder = await _context.PlaceHolders.FindAsync(updatePlaceHolderDto.Id);

                // default placeholders cannot be updated
                if(getPlaceHolder?.IsDefault==true){
                    var resp = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status403Forbidden,
                        Title = "Default placeholder cannot be updated."
                    };
                    return resp;
                }
                if (getPlaceHolder != null)
                {
                    // updatingthe place holder data
                    getPlaceHolder.Name = updatePlaceHolderDto.Name;
                    getPlaceHolder.UpdatedAt = DateTime.UtcNow;
                    await _context.SaveChangesAsync();
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Placeholder updated successfully.",
                        Data = getPlaceHolder
                    };
                    return response;
                }
                else
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No such placeholder found with the provided id."
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                var response = new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
                return response;
            }
        }
        /// <summary>
        /// Paged listing of every placeholder whose UserId is the caller's agency, default and
        /// custom alike, newest first, as an untracked projection. pageNo is zero-based.
        /// </summary>
        public async Task<ResponseType> GetAllPlaceHolders(Guid userId, int pageNo, int pageSize, string? placeholderName)
        {
            try
            {
                var user = await _context.Users.FindAsync(userId);
                var ParentId = user.ParentId == null ? user.Id : user.ParentId;
                IQueryable<GarsaLia.Models.PlaceHolder> placeHolders = _context.PlaceHolders.Include(x => x.CreatedBy)
                    .AsNoTracking()
                    .Where(P => P.UserId == ParentId)
                    .Select(p => new GarsaLia.Models.PlaceHolder()
                    {
                        Id = p.Id,
                        Name = p.Name,
                        CreatedAt = p.CreatedAt,
                        IsDefault = p.IsDefault,
                        CreatedBy = p.CreatedBy,

                    }).OrderByDescending(x => x.CreatedAt);
                if (!string.IsNullOrEmpty(placeholderName))
                {
                    // Case-insensitive substring match on Name, done by lowercasing both sides.
                    placeHolders = placeHolders.Where(x => x.Name.ToLower().Contains(placeholderName.ToLower()));
                }
                // pagination calculation
                var skip = pageNo * pageSize;
                var totalCount = placeHolders.Count();
                bool hasNext = totalCount > skip + pageSize;
                bool hasPrevious = pageNo > 0;
                var totalPagess = (int)Math.Ceiling((double)totalCount / pageSize);

                // pagination
                var items = await placeHolders.Skip(skip).Take(pageSize).ToListAsync();
                // An empty page, including one past the end, returns 404 even though matches may
                // exist.
                if (items.Count > 0)
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Placeholders retrieved successfully.",
                        Data = new { HasNext = hasNext, HasPrevious = hasPrevious, PageNo = pageNo,TotalCount=totalCount,TotalPages=totalPagess, Items = items }
                    };
                    return response;
                }
                else
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No placeholders found."
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                var response = new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
                return response;
            }
        }
        /// <summary>
        /// Looks up by id alone, with no owner or IsDefault condition in the query.
        /// </summary>
        public async Task<ResponseType> GetPlaceHolder(Guid userId, Guid placeholderId)
        {
            try
            {
                var getPlaceHolder = await _context.PlaceHolders.Where(x => x.Id == placeholderId)
                    .FirstOrDefaultAsync();
                if (getPlaceHolder != null)
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Placeholder retrieved successfully.",
                        Data = getPlaceHolder
                    };
                    return response;
                }
                else
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No placeholder found with the provided slug/guid."
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                var response = new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
                return response;
            }
        } 
    }
}
