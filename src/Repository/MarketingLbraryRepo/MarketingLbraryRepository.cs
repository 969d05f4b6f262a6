/*
 * Stores, soft-deletes and lists marketing library file records that belong to an agency. Each
 * operation except the user lookup returns its outcome as a ResponseType with an HTTP status code
 * rather than throwing. Ownership resolves from the calling user: the user's ParentId is used when
 * set, otherwise the user's own id. Only file paths are kept in the database. On every read, each
 * path is passed to the object storage service and replaced by the string it returns before the
 * record is handed back. Exceptions are caught per method and reported as 500 with the exception
 * message as Title.
 */
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.MarketingLbraryRepo
{
    /// <summary>
    /// Holds no state of its own beyond the injected database context and object storage service,
    /// which every method shares.
    /// </summary>
    public class MarketingLbraryRepository : IMarketingLbraryRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IObjectStorageService _objectStorageService;
        public MarketingLbraryRepository(PrmsDbContext context, IObjectStorageService objectStorageService)
        {
            _context = context;
            _objectStorageService = objectStorageService;
        }
        /// <summary>
        /// Inserts one MarketingLibrary row inside an explicit transaction. fileName becomes Name,
        /// and the DTO's FilePath is stored as given; no object storage call is made here. Data in
        /// the response is the entity instance after SaveChangesAsync, so it carries whatever
        /// values EF Core set on save.
        /// </summary>
        public async Task<ResponseType> UploadMarketingLibraryTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, Guid userId, string fileName)
        {
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    // fetch userdetails
                    var getUser = await _context.Users.FindAsync(userId);
                    // marketing library need to be linked to the agency not users.
                    var agencyId = getUser.ParentId.HasValue ? getUser.ParentId : getUser.Id;
                    var marketingLibraryObj = new MarketingLibrary() { };
                    // agencyId is non-null in both branches of the conditional above, so .Value
                    // does not throw here. The creator is still recorded as the calling user, not
                    // the agency.
                    marketingLibraryObj.UserId = agencyId.Value;
                    marketingLibraryObj.Name = fileName;
                    marketingLibraryObj.FilePath = createMarketingLibraryDto.FilePath;
                    marketingLibraryObj.CreatedById = userId;
                    _context.MarketingLibraries.Add(marketingLibraryObj);
                    await _context.SaveChangesAsync();
                    // Commit runs only after the save succeeds. Any exception before this point
                    // reaches the catch, which rolls back, so a failed insert leaves no row.
                    transaction.Commit();
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Marketing library uploaded successfully.",
                        Data = marketingLibraryObj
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
        public async Task<GarsaLia.Models.User> GetUserAsync(Guid userId)
        {
            return await _context.Users.FindAsync(userId);
        }

        /// <summary>
        /// Soft delete: the row is kept and only IsDeleted is set, and the stored file is not
        /// touched. The lookup does not filter on IsDeleted, so deleting an already deleted record
        /// returns 200 again. The raw stored FilePath, not a storage URL, is returned in the DTO so
        /// the caller still has the path.
        /// </summary>
        public async Task<ResponseType> DeleteMarketingLibraryById(Guid marketingLibraryId)
        {
            try
            {
                var marketingLibraryObj = new DeleteMarketingLibraryDto() { };
                var getMarketingLibrary = await _context.MarketingLibraries.Where(x => x.Id == marketingLibraryId).FirstOrDefaultAsync();
                if (getMarketingLibrary != null)
                {
                    marketingLibraryObj.FilePath = getMarketingLibrary.FilePath;
                    getMarketingLibrary.IsDeleted = true;
                    _context.MarketingLibraries.Update(getMarketingLibrary);
                    await _context.SaveChangesAsync();
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Deleted successfully.",
                        Data = marketingLibraryObj
                    };
                    return response;
                }
                else
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                var resp = new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
                return resp;
            }
        }
        /// <summary>
        /// Paged, filtered listing of the agency's non-deleted records. pageNo is zero-based. query
        /// is used only together with a positive filterBy. The date range applies only when both
        /// bounds are given.
        /// </summary>
        public async Task<ResponseType> GetAllMarketingLibrary(Guid userId, int pageNo, int pageSize, string query, int filterBy, string? fromCreate, string? toCreate)
        {
            try
            {
                var user = await _context.Users.FindAsync(userId);
                var parentId = user.ParentId == null ? user.Id : user.ParentId;
                // Untracked projection that copies only the listed fields into fresh
                // MarketingLibrary objects, newest first. The later Where calls keep this ordering
                // when the query is translated.
                IQueryable<MarketingLibrary> marketingLibraries = _context.MarketingLibraries.Include(x => x.CreatedBy).AsNoTracking()
                .Where(ml => ml.UserId == parentId && ml.IsDeleted == false)
                .Select(ml => new MarketingLibrary
                {
                    Id = ml.Id,
                    Name = ml.Name,
                    FilePath = ml.FilePath,
                    CreatedAt = ml.CreatedAt,
                    CreatedBy = ml.CreatedBy,
                    UpdatedBy = ml.UpdatedBy,
                    UpdatedAt=ml.UpdatedAt,
                })
                .OrderByDescending(ct => ct.CreatedAt);

                // filterBy 1 matches the record name and 2 matches the creator's first or last
                // name. Both sides are lowercased, so the match is a case-insensitive substring
                // test. Any other value leaves the list unfiltered. Option 2 excludes records with
                // no creator.
                if (!string.IsNullOrEmpty(query) && filterBy > 0)
                {
                    switch (filterBy)
                    {
                        case 1:
                            marketingLibraries = marketingLibraries.Where(x => x.Name.ToLower().Contains(query.ToLower()));
                            break;
                        case 2:
                            marketingLibraries = marketingLibraries.Where(x => x.CreatedBy != null && (x.CreatedBy.FirstName.ToLower().Contains(query.ToLower()) || x.CreatedBy.LastName.ToLower().Contains(query.ToLower())));
                            break;
                    }
                }
                if (!string.IsNullOrEmpty(fromCreate) && !string.IsNullOrEmpty(toCreate))
                {
                    // The single & evaluates both TryParse calls. If either string fails to parse,
                    // no date filter is applied at all.
                    if (DateTime.TryParse(fromCreate, out DateTime fromCreateDate) & DateTime.TryParse(toCreate, out DateTime toCreateDate))
                    {
                        // The lower bound keeps fromCreate's time of day. The upper bound is the
                        // start of the day after toCreate's date, exclusive, so a toCreate of
                        // 14:00 still includes records created up to the end of that day.
                        marketingLibraries = marketingLibraries.Where(x => x.CreatedAt >= fromCreateDate && x.CreatedAt < toCreateDate.Date.AddDays(1));
                    }
                }
                // pagination calculation
                var skip = pageNo * pageSize;
                // Counts the whole filtered query in a separate database call, so totalCount
                // covers all matches, not just the returned page.
                var totalCount = marketingLibraries.Count();
                bool hasNext = totalCount > skip + pageSize;
                bool hasPrevious = pageNo > 0;
                var totalPagess = (int)Math.Ceiling((double)totalCount / pageSize);
                // pagination
                var items = await marketingLibraries.Skip(skip).Take(pageSize).ToListAsync();
                // An empty page gives 404, including a pageNo past the last page when totalCount
                // is above zero.
                if (items.Count > 0)
                {
                    foreach (var x in items)
                    {
                        // The storage service is called once per item, in sequence, with the
                        // stored path and 30. The returned string replaces FilePath. The items are
                        // untracked projections, so this change never reaches the database.
                        var getPresignedUrLForGetObject = await _objectStorageService.GetObject(x.FilePath, 30);
                        x.FilePath = getPresignedUrLForGetObject;
                    }
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Covert templates retrieved successfully.",
                        Data = new { HasNext = hasNext, HasPrevious = hasPrevious, PageNo = pageNo,TotalCount=totalCount,TotalPages=totalPagess, Items = items }
                    };
                    return response;
                }
                else
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                var response = new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
                return response;
            }
        }
        /// <summary>
        /// Unpaged overload. Besides records owned by the agency, it also returns records whose
        /// owning user's ParentId is the agency, that is records owned by member users. The
        /// projection leaves out creator and update fields.
        /// </summary>
        public async Task<ResponseType> GetAllMarketingLibrary(Guid userId)
        {
            try
            {
                var user = await _context.Users.FindAsync(userId);
                var ParentId = user.ParentId == null ? user.Id : user.ParentId;
                var marketingLibraries = await _context.MarketingLibraries
                .Where(ml => (ml.UserId == ParentId || ml.User.ParentId == ParentId) && ml.IsDeleted == false)
                .Select(ml => new MarketingLibrary
                {
                    Id = ml.Id,
                    Name = ml.Name,
                    FilePath = ml.FilePath,
                    CreatedAt = ml.CreatedAt
                })
                .OrderByDescending(ct => ct.CreatedAt)
                .ToListAsync();
                if (marketingLibraries.Count > 0)
                {

                    foreach (var x in marketingLibraries)
                    {
                        var getPresignedUrLForGetObject = await _objectStorageService.GetObject(x.FilePath, 30);
                        x.FilePath = getPresignedUrLForGetObject;
                    }
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Covert templates retrieved successfully.",
                        Data = marketingLibraries
                    };
                    return response;
                }
                else
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                var response = new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
                return response;
            }
        }
        /// <summary>
        /// Fetches one non-deleted record by id and swaps its FilePath for the storage result. The
        /// entity is tracked by the context, but this method does not save, so the swap stays in
        /// memory.
        /// </summary>
        public async Task<ResponseType> GetMarketingLibraryById(Guid marketingLibraryId)
        {
            try
            {
                var getMarketingLibrary = await _context.MarketingLibraries.Where(x => x.Id == marketingLibraryId && x.IsDeleted == false).FirstOrDefaultAsync();
                if (getMarketingLibrary != null)
                {
                    var getPresignedUrLForGetObject = await _objectStorageService.GetObject(getMarketingLibrary.FilePath, 30);
                    getMarketingLibrary.FilePath = getPresignedUrLForGetObject;
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = getMarketingLibrary
                    };
                    return response;
                }
                else
                {
                    var response = new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                var response = new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
                return response;
            }
        }
    }
}
