/*
 * Stores and serves cover templates and the placement of named placeholders on them, all backed by
 * the EF Core PrmsDbContext. Templates are owned by a parent account, so a child user's uploads
 * and listings resolve to the parent's id first. Read methods swap each stored FilePath for the
 * value the object storage service returns before the data leaves the repository. The case-details
 * read also loads a case's ExtractedData JSON and fills placeholder values from it by name. Every
 * public method catches its own exceptions and returns a ResponseType with a 500 status and the
 * exception message instead of throwing.
 */
using AutoMapper;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.CoverTemplateDto.ViewCoverTemplateDtos;
using DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Utils.TokenClaims;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.CoverTemplateRepo
{
    /// <summary>
    /// Each method returns a ResponseType whose StatusCode reports the outcome (200, 400, 404, 409
    /// or 500), so callers read the status rather than catching exceptions.
    /// </summary>
    public class CoverTemplateRepository : ICoverTemplateRepository
    {
        /// <summary>
        /// Shared unit of work for every query and save in this class; the transactions begun below
        /// run on this same context.
        /// </summary>
        private readonly PrmsDbContext _context;
        /// <summary>
        /// Turns a stored FilePath into the value returned to clients; it is called only on read
        /// paths, never on upload.
        /// </summary>
        private readonly IObjectStorageService _objectStorageService;
        private readonly IMapper _mapper;
        /// <summary>
        /// Used only by GetCoverTemplateByIdWithCaseDetails, which reads the current user id from
        /// the token rather than taking it as a parameter.
        /// </summary>
        private readonly IJwtToken _jwtToken;
        public CoverTemplateRepository(
            PrmsDbContext context, 
            IObjectStorageService objectStorageService,
            IMapper mapper,
            IJwtToken jwtToken
        )
        {
            _context = context;
            _objectStorageService = objectStorageService;
            _mapper = mapper;
            _jwtToken = jwtToken;
        }

        /// <summary>
        /// FindAsync checks entities the context already tracks before querying, and returns null
        /// when no user has this id.
        /// </summary>
        public async Task<User?> GetUserAsync(Guid userId)
        {
            return await _context.Users.FindAsync(userId);
        }

        /// <summary>
        /// fileName becomes the template's Name, while the DTO supplies only the storage path; the
        /// file itself is not written here.
        /// </summary>
        public async Task<ResponseType> UploadCoverTemplate(
            CreateCoverTemplateDto createCoverTemplateDto, 
            Guid userId,
            string fileName)
        {
            // Wraps the insert so a failing SaveChanges can be rolled back in the catch block
            // below.
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    User getCurrentUser = await _context.Users.FindAsync(userId);
                    // A child user's template is stored under its parent account, and a top-level
                    // user owns it directly; GetAllCoverTemplates resolves the same id the same
                    // way, so uploads from any member of the account show up in one shared list.
                    // If the user is not found, reading ParentId throws and the catch returns 500.
                    Guid? ParentId = getCurrentUser.ParentId != null ? getCurrentUser.ParentId : getCurrentUser.Id;
                    CoverTemplate createcoverTemplateObj = new CoverTemplate();
                    // The cast cannot fail here, because the expression above falls back to the
                    // non-null Id when ParentId is null.
                    createcoverTemplateObj.UserId = (Guid)ParentId;
                    createcoverTemplateObj.Name = fileName;
                    createcoverTemplateObj.FilePath = createCoverTemplateDto.FilePath;
                    // CreatedById records the acting user even when UserId points at the parent,
                    // so listings can still show who uploaded each file.
                    createcoverTemplateObj.CreatedById = userId;
                    _context.CoverTempates.Add(createcoverTemplateObj);
                    await _context.SaveChangesAsync();
                    transaction.Commit();
                    // After SaveChangesAsync, EF has filled in the generated Id on the tracked
                    // object, which the re-query below uses to return the stored row.
                    Guid createdTemplateId = createcoverTemplateObj.Id;
                    CoverTemplate createdTemplate = await _context.CoverTempates.Where(x => x.Id == createdTemplateId).FirstOrDefaultAsync();

                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Cover template uploaded successfully.",
                        Data = createdTemplate
                    };
                }
                catch(Exception ex)
                {
                    transaction.Rollback();
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status500InternalServerError,
                        Title = ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// Hard delete: the coordinate row is removed outright, unlike cover templates, which are
        /// soft deleted; no transaction is used because it is a single SaveChanges.
        /// </summary>
        public async Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid)
        {
            try
            {
                Coordinate? deleteCoordinate = await _context.Coordinates.FindAsync(coordinateid);
                if (deleteCoordinate != null)
                {
                    _context.Coordinates.Remove(deleteCoordinate);
                    await _context.SaveChangesAsync();
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Coordianates removed successfully."
                    };
                }
                // A missing id yields 404 rather than an error, so deleting twice gives 200 then
                // 404.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Coordianates not found."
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

        /// <summary>
        /// Soft delete: the row stays in the table with IsDeleted set, and GetAllCoverTemplates
        /// filters it out.
        /// </summary>
        public async Task<ResponseType> DeleteCoverTemplateById(Guid coverTemplateId)
        {
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    DeleteCoverTemplateDto deleteCoverTemplateObj = new DeleteCoverTemplateDto();
                    CoverTemplate deleteCoverTemplate = await _context.CoverTempates.Where(x => x.Id == coverTemplateId).FirstOrDefaultAsync();
                    // A missing id falls through to the 404 response; the transaction then ends
                    // without Commit and is disposed by the using block.
                    if (deleteCoverTemplate is not null)
                    {
                        deleteCoverTemplate.IsDeleted = true;
                        _context.CoverTempates.Update(deleteCoverTemplate);
                        await _context.SaveChangesAsync();
                        transaction.Commit();
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status200OK,
                            Title = "Deleted successfully.",
                            Data = deleteCoverTemplateObj
                        };
                    }
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status500InternalServerError,
                        Title = ex.Message
                    };
                }
            }
        }
        /// <summary>
        /// pageNo is zero-based (page 0 skips nothing). filterBy chooses what query searches: 1
        /// matches the template name, 2 the creator's first or last name, 3 the last updater's
        /// first or last name; any other value ignores the query. Date bounds apply only when both
        /// ends of a pair parse.
        /// </summary>
        public async Task<ResponseType> GetAllCoverTemplates(
            Guid userId,
            int pageNo,
            int pageSize,
            string? query,
            int filterBy,
            string? fromCreate,
            string? toCreate,
            string? fromUpdate,
            string? toUpdate
        )
        {
            try
            {
                User getCurrentUser = await _context.Users.FindAsync(userId);
                // Same owner resolution as UploadCoverTemplate, so a parent and its children all
                // list the templates stored under the parent's id.
                Guid? ParentId = getCurrentUser.ParentId != null ? getCurrentUser.ParentId : getCurrentUser.Id;
                // Only templates owned by the resolved account that are not soft deleted are kept,
                // newest first; later filters narrow this query further, and nothing runs against
                // the database until Count or ToListAsync.
                IQueryable<CoverTemplate> getCoverTemplate = _context.CoverTempates
                                                             .AsNoTracking()
                                                             .Include(x => x.CreatedBy)
                                                             .Include(x => x.UpdatedBy)
                                                                .Where(ct => ct.UserId == ParentId && ct.IsDeleted == false)
                                                                .Select(ct => new CoverTemplate
                                                                {
                                                                    Id = ct.Id,
                                                                    Name = ct.Name,
                                                                    FilePath = ct.FilePath,
                                                                    CreatedAt = ct.CreatedAt,
                                                                    CreatedBy = ct.CreatedBy,
                                                                    UpdatedBy = ct.UpdatedBy,
                                                                    UpdatedAt = ct.UpdatedAt
                                                                })
                                                                .OrderByDescending(ct => ct.CreatedAt);

                // Both conditions are needed: an empty query or a filterBy of 0 or less skips text
                // filtering entirely.
                if (!string.IsNullOrEmpty(query) && filterBy > 0)
                {
                    switch (filterBy)
                    {
                        case 1:
                            // Matching is case-insensitive and by substring, because both sides
                            // are lowered before Contains; for example, query "Inv" matches a
                            // template named "Final invoice".
                            getCoverTemplate = getCoverTemplate.Where(x => x.Name.ToLower().Contains(query.ToLower()));
                            break;
                        case 2:
                            // The null check keeps templates with no creator out of the results
                            // instead of failing on the name comparison.
                            getCoverTemplate = getCoverTemplate.Where(x => x.CreatedBy != null 
                            && (x.CreatedBy.FirstName.ToLower().Contains(query.ToLower())
                            || x.CreatedBy.LastName.ToLower().Contains(query.ToLower())));
                            break;
                        case 3:
                            // Templates that were never updated have no UpdatedBy, so this filter
                            // drops them.
                            getCoverTemplate = getCoverTemplate.Where(x => x.UpdatedBy != null 
                            && (x.UpdatedBy.FirstName.ToLower().Contains(query.ToLower())
                            || x.UpdatedBy.LastName.ToLower().Contains(query.ToLower())));
                            break;
                    }
                }
                // If only one bound is given, or either fails to parse, no creation date filter is
                // applied at all; both bounds are inclusive.
                if (!string.IsNullOrEmpty(fromCreate) && !string.IsNullOrEmpty(toCreate))
                {
                    bool createValidFrom = DateTime.TryParse(fromCreate, out DateTime fromCreateDate);
                    bool createValidTo = DateTime.TryParse(toCreate, out DateTime toCreateDate);

                    if (createValidFrom && createValidTo)
                    {
                        // A date with no time part parses to midnight, so a toCreate of
                        // "2024-01-31" keeps nothing created later on that day.
                        getCoverTemplate = getCoverTemplate.Where(x => x.CreatedAt >= fromCreateDate && x.CreatedAt <= toCreateDate);
                    }
                }

                // Same rule as the creation range: both bounds must be present and parse, or the
                // update range is ignored.
                if (!string.IsNullOrEmpty(fromUpdate) && !string.IsNullOrEmpty(toUpdate))
                {
                    bool updateValidFrom = DateTime.TryParse(fromUpdate, out DateTime fromUpdateDate);
                    bool updateValidTo = DateTime.TryParse(toUpdate, out DateTime toUpdateDate);

                    if (updateValidFrom && updateValidTo)
                    {
                        getCoverTemplate = getCoverTemplate.Where(x => x.UpdatedAt >= fromUpdateDate && x.UpdatedAt <= toUpdateDate);
                    }
                }
                // Paging trace with pageNo 2, pageSize 10 and 35 matches: skipAmount is 20,
                // hasNext is 35 > 30, so true, hasPrevious is true, and totalPages is
                // Ceiling(3.5), which is 4.
                int skipAmount = pageNo * pageSize;
                // Count runs the filtered query before paging, so totalCount is the number of
                // matches across all pages, not on this one.
                int rawTotalCount = getCoverTemplate.Count();
                bool hasNext = rawTotalCount > skipAmount + pageSize;
                bool hasPrevious = pageNo > 0;
                int totalCount = rawTotalCount;
                int totalPages = (int)Math.Ceiling((double)totalCount / pageSize);
                // Skip and Take run after all filters and the descending CreatedAt order, so each
                // page is a stable slice of the newest matches.
                List<CoverTemplate> getCoverTempaltes = await getCoverTemplate.Skip(skipAmount)
                                                               .Take(pageSize)
                                                               .Select(ct => new CoverTemplate
                                                               {
                                                                   Id = ct.Id,
                                                                   Name = ct.Name,
                                                                   FilePath = ct.FilePath,
                                                                   CreatedAt = ct.CreatedAt,
                                                                   CreatedBy = ct.CreatedBy,
                                                                   UpdatedBy = ct.UpdatedBy,
                                                                   UpdatedAt = ct.UpdatedAt
                                                               })
                                                               .ToListAsync();
                // An empty page returns 404, both when nothing matches and when pageNo points past
                // the last page.
                if (getCoverTempaltes.Count > 0)
                {
                    foreach (var fileObj in getCoverTempaltes)
                    {
                        // The stored path is overwritten on these untracked copies only, so the
                        // value returned here is never saved back.
                        var fileUrl = await _objectStorageService.GetObject(fileObj.FilePath, 30);
                        fileObj.FilePath = fileUrl;
                    }
                    List<ViewAllCoverTemplatesDto> listViewcoverTemplateDtos = new List<ViewAllCoverTemplatesDto>();
                    foreach (var template in getCoverTempaltes)
                    {
                        ViewAllCoverTemplatesDto viewcoverTemplateDtoObj = new ViewAllCoverTemplatesDto();
                        _mapper.Map(template, viewcoverTemplateDtoObj);
                        // Builds "First Last" and returns null only when both names are null; with
                        // one name missing the result keeps the space, e.g. FirstName "A" and no
                        // LastName gives "A ".
                        viewcoverTemplateDtoObj.CreatedBy = template.CreatedBy?.FirstName == null && template.CreatedBy?.LastName == null
                            ? null
                            : template.CreatedBy?.FirstName + " " + template.CreatedBy?.LastName;
                        // Set after the mapper call so these values come straight from the loaded
                        // template rather than from any mapping rule.
                        viewcoverTemplateDtoObj.CreatedAt = template.CreatedAt;
                        viewcoverTemplateDtoObj.UpdatedBy = template.UpdatedBy?.FirstName == null && template.UpdatedBy?.LastName == null
                            ? null
                            : template.UpdatedBy?.FirstName + " " + template.UpdatedBy?.LastName;
                        viewcoverTemplateDtoObj.UpdatedAt = template.UpdatedAt;
                        listViewcoverTemplateDtos.Add(viewcoverTemplateDtoObj);
                    }
                    // The page data is nested under message, together with the paging flags
                    // computed above.
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Covert templates retrieved successfully.",
                        Data = new
                        {
                            hasNext,
                            hasPrevious,
                            pageNo,
                            totalCount,
                            totalPages,
                            message = listViewcoverTemplateDtos
                        }
                    };
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Data not found."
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

        /// <summary>
        /// Matches the template on Id alone, so a soft-deleted template is still returned here; it
        /// then lists every placeholder of the resolved account, each with its position on this
        /// template if it has one.
        /// </summary>
        public async Task<ResponseType> GetCoverTemplateById(Guid coverTemplateId, Guid userId)
        {
            try
            {
                CoverTemplate? getCoverTemplate = await _context.CoverTempates.Where(x => x.Id == coverTemplateId).FirstOrDefaultAsync();
                if (getCoverTemplate != null)
                {
                    // The returned DTO carries the storage service's value in place of the stored
                    // path.
                    var fileUrl = await _objectStorageService.GetObject(getCoverTemplate.FilePath, 30);
                    getCoverTemplate.FilePath = fileUrl;
                    // Starts empty, so if the user is not found no placeholder matches and the
                    // template comes back with an empty placeholder list.
                    List<Guid> parentAndChildrens = new List<Guid>();
                    User? getCurrentUser = await _context.Users.FindAsync(userId);
                    if (getCurrentUser != null)
                    {
                        // Resolves the account whose placeholders apply: the parent's id for a
                        // child user, the user's own id otherwise.
                        if (getCurrentUser.ParentId != null)
                        {
                            parentAndChildrens = await _context.Users
                                                        .Where(x => x.Id == getCurrentUser.ParentId)
                                                        .Include(u => u.Children)
                                                        .Select(x => x.Id)
                                                        .ToListAsync();
                        }
                        else
                        {
                            parentAndChildrens = await _context.Users
                                                        .Where(x => x.Id == userId)
                                                        .Include(u => u.Children)
                                                        .Select(x => x.Id)
                                                        .ToListAsync();
                        }
                    }
                    // Loads the coordinates with each placeholder, so the position on this
                    // template can be picked in memory below.
                    List<PlaceHolder> getPlaceholders = await _context.PlaceHolders
                                                        .Where(x => parentAndChildrens
                                                        .Contains(x.UserId))
                                                        .Include(x => x.Coordinates)
                                                        .ToListAsync();
                    ViewCoverTemplateDto viewTemplateDtos = new ViewCoverTemplateDto();
                    _mapper.Map(getCoverTemplate, viewTemplateDtos);
                    foreach (var placeholder in getPlaceholders)
                    {
                        ViewPlaceHoldersForCoverTemplateDto viewPlaceHoldersForCoverTemplateDto = new ViewPlaceHoldersForCoverTemplateDto();
                        viewPlaceHoldersForCoverTemplateDto.Id = placeholder.Id;
                        viewPlaceHoldersForCoverTemplateDto.Name = placeholder.Name;
                        if (placeholder.Coordinates != null)
                        {
                            // A placeholder may have coordinates on many templates; only the one
                            // tied to this template is used, and placeholders without one are
                            // still listed, just without Coordinates.
                            var getCoordinate = placeholder.Coordinates.FirstOrDefault(x => x.CoverTemplateId == getCoverTemplate.Id);
                            if (getCoordinate != null)
                            {
                                viewPlaceHoldersForCoverTemplateDto.Coordinates = new ViewCoordinatesForCoverTemplate();
                                _mapper.Map(getCoordinate, viewPlaceHoldersForCoverTemplateDto.Coordinates);
                            }
                        }
                        viewTemplateDtos.PlaceHolders.Add(viewPlaceHoldersForCoverTemplateDto);
                    }
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = viewTemplateDtos
                    };
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Data not found."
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

        /// <summary>
        /// Produces the data for filling a cover letter: template coordinates with box sizes from
        /// the report's police template and values from one case's ExtractedData. Type "case" loads
        /// the given case; any other Type chooses the newest pending case of ReportId filtered by
        /// ReportType.
        /// </summary>
        public async Task<ResponseType> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto)
        {
            // Runs outside the try, so a failure to read the user id from the token is not turned
            // into a 500 response here.
            Guid userId = _jwtToken.ExtractUserId();
            try
            {
                // Template coordinates are loaded together with their placeholders so the mapper
                // can expose each coordinate's placeholder name for the loops below.
                CoverTemplate? getCoverTemplate = await _context.CoverTempates.Include(x => x.Coordinates).ThenInclude(c => c.PlaceHolder).Where(x => x.Id == coverLetterViewDto.TemplateId).FirstOrDefaultAsync();
                if(getCoverTemplate == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No template found against the provided id."
                    };
                }
                Case? getCase = null;
                // The comparison is exact and case-sensitive: "Case" takes the report path below,
                // not this one.
                if(coverLetterViewDto.Type == "case")
                {
                    getCase = await _context.Cases.Include(c => c.Report).Where(c => c.Id == coverLetterViewDto.CaseId).FirstOrDefaultAsync();
                }
                else
                {
                    if(coverLetterViewDto.ReportType == null)
                    {
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status400BadRequest,
                            Title = "Please provide valid report type while processing cover letter."
                        };
                    }
                    // Lowered here, so "Qualified" and "QUALIFIED" are both accepted; any value
                    // outside the four names returns 400 before a query runs.
                    string reportType = coverLetterViewDto.ReportType.ToLower();
                    bool isValidReportType = (reportType == "qualified" || reportType == "unqualified" || reportType == "standby" || reportType == "all")?true:false;
                    if(!isValidReportType)
                    {
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status400BadRequest,
                            Title = "Please provide valid report type while processing cover letter."
                        };
                    }
                    // Only pending cases of the given report are considered, newest first, so
                    // FirstOrDefaultAsync below picks the most recent one.
                    IQueryable<Case> getCases = _context.Cases.Include(x => x.Report).Where(e => e.ReportId == coverLetterViewDto.ReportId).Where(e => e.Status == CaseStatuses.Pending).OrderByDescending(x => x.CreatedAt);
                    switch (reportType)
                    {
                        case "qualified":
                            getCases = getCases.Where(e => e.QualificationStatus == QualificationStatuses.Qualified);
                            break;
                        case "unqualified":
                            getCases = getCases.Where(e => e.QualificationStatus == QualificationStatuses.UnQualified);
                            break;
                        case "standby":
                            getCases = getCases.Where(e => e.QualificationStatus == QualificationStatuses.StandBy);
                            break;
                        // "all" reaches the default branch and applies no qualification filter, so
                        // the newest pending case of any qualification is used.
                        default:
                            break;
                    }
                    getCase = await getCases.FirstOrDefaultAsync();
                }
                if(getCase == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No case found against the provided id."
                    };
                }
                JObject extractedData;
                // A case with no extracted data returns 409, because there would be nothing to put
                // into the placeholders.
                if (getCase.ExtractedData != null)
                {
                    // Invalid JSON in ExtractedData makes Parse throw, and the catch returns 500.
                    extractedData = JObject.Parse(getCase.ExtractedData);
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Title = "No data found against the cover template, please make sure you have proper placeholder in the template."
                    };
                }
                getCoverTemplate.FilePath = await _objectStorageService.GetObject(getCoverTemplate.FilePath, 30);
                User? getCurrentUser = await _context.Users.FindAsync(userId);
                List<Guid> parentAndChildren;
                // The null-conditional means an unknown user falls to the else branch, which
                // queries by the token's user id and finds nothing, leaving no placeholders to
                // list.
                if (getCurrentUser?.ParentId != null)
                {
                    parentAndChildren = await _context.Users
                        .Where(x => x.Id == getCurrentUser.ParentId)
                        .Include(u => u.Children)
                        .Select(x => x.Id)
                        .ToListAsync();
                }
                else
                {
                    parentAndChildren = await _context.Users
                        .Where(x => x.Id == userId)
                        .Include(u => u.Children)
                        .Select(x => x.Id)
                        .ToListAsync();
                }
                List<PlaceHolder> getPlaceholders = await _context.PlaceHolders
                                                        .Where(x => parentAndChildren
                                                        .Contains(x.UserId))
                                                        .Include(x => x.Coordinates)
                                                        .ToListAsync();
                ViewCoverTemplateDto viewTemplateDtos = new ViewCoverTemplateDto();
                _mapper.Map(getCoverTemplate, viewTemplateDtos);
                // These are the coordinates of the police template used by the case's report; only
                // their box sizes are copied onto matching cover template coordinates.
                List<Coordinate> getCoordinates = await _context.Coordinates
                                                    .Include(x => x.PlaceHolder)
                                                    .Where(x => x.PoliceTemplateId == getCase.Report.PoliceTemplateId)
                                                    .ToListAsync();
                foreach (var placeHolder in viewTemplateDtos.Coordinates)
                {
                    // The existence check compares names exactly, while the lookup below ignores
                    // case; a placeholder gets police box sizes only when an exact-case match
                    // exists.
                    if (getCoordinates.Any(x => x.PlaceHolder.Name == placeHolder.PlaceholderName))
                    {
                        var coordinate = getCoordinates.Where(x => x.PlaceHolder.Name.ToLower() == placeHolder.PlaceholderName.ToLower()).FirstOrDefault();
                        PoliceTmplateCoordinate policeTmplateCoordinate = new PoliceTmplateCoordinate{
                            BoxHeight = coordinate.BoxHeight,
                            BoxWidth = coordinate.BoxWidth
                        };
                        placeHolder.PoliceTmplateCoordinate = policeTmplateCoordinate;
                    }
                    // The JSON property name must match the placeholder name exactly; with
                    // ExtractedData {"Name":"X"}, a placeholder called "Name" gets Value "X" and
                    // one called "name" gets none.
                    if (extractedData.TryGetValue(placeHolder.PlaceholderName, out var value))
                    {
                        placeHolder.Value = value.Value<string>();
                    }
                }
                // Builds the same placeholder list as GetCoverTemplateById, and also fills each
                // coordinate's Value from the extracted data when the names match.
                foreach (var placeholder in getPlaceholders)
                {
                    ViewPlaceHoldersForCoverTemplateDto viewPlaceHoldersForCoverTemplateDto = new ViewPlaceHoldersForCoverTemplateDto();
                    viewPlaceHoldersForCoverTemplateDto.Id = placeholder.Id;
                    viewPlaceHoldersForCoverTemplateDto.Name = placeholder.Name;
                    if (placeholder.Coordinates != null)
                    {
                        var getCoordinate = placeholder.Coordinates.FirstOrDefault(x => x.CoverTemplateId == getCoverTemplate.Id);
                        if (getCoordinate != null)
                        {
                            viewPlaceHoldersForCoverTemplateDto.Coordinates = new ViewCoordinatesForCoverTemplate();
                            _mapper.Map(getCoordinate, viewPlaceHoldersForCoverTemplateDto.Coordinates);
                            // A value is set only when the placeholder has a coordinate on this
                            // template, since there is nowhere else on the DTO to hold it.
                            if (extractedData.TryGetValue(placeholder.Name, out var value))
                            {
                                viewPlaceHoldersForCoverTemplateDto.Coordinates.Value = value.Value<string>();
                            }
                        }
                    }
                    viewTemplateDtos.PlaceHolders.Add(viewPlaceHoldersForCoverTemplateDto);
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Cover letter details fetched successfully.",
                    Data = viewTemplateDtos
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

        /// <summary>
        /// Upserts coordinates on one cover template: ids that exist are overwritten from the DTO,
        /// other entries are added as new rows tied to CoverTemplateId. Nothing is written until
        /// the single SaveChangesAsync, so either all changes are stored or the call returns 500
        /// and none are.
        /// </summary>
        public async Task<ResponseType> UpdateCoverTemplate(UpdateCoverTemplateDto updateCoverTemplateDto, Guid userId)
        {
            try
            {
                CoverTemplate? getCoverTemplate = await _context.CoverTempates.FirstOrDefaultAsync(c => c.Id == updateCoverTemplateDto.CoverTemplateId);
                // An empty coordinate list is rejected with 409 rather than treated as a no-op
                // success.
                if (updateCoverTemplateDto.updateCoordinatesDtos.Count > 0)
                {
                    //Save the coordinates
                    foreach (var coordinate in updateCoverTemplateDto.updateCoordinatesDtos)
                    {
                        Coordinate? getCoordinate = await _context.Coordinates.FirstOrDefaultAsync(c => c.Id == coordinate.Id);
                        if(getCoordinate != null)
                        {
                            // Mapping onto the tracked entity marks its changed properties, so no
                            // explicit Update call is needed.
                            _mapper.Map(coordinate, getCoordinate);
                        }
                        else
                        {
                            Coordinate newCoordinateObj = new Coordinate();
                            _mapper.Map(coordinate, newCoordinateObj);
                            // Set after mapping so the new row is always tied to the template
                            // being updated, whatever the DTO carried.
                            newCoordinateObj.CoverTemplateId = updateCoverTemplateDto.CoverTemplateId;
                            _context.Coordinates.Add(newCoordinateObj);
                        }
                        // The context returns the same tracked instance on every pass, so the
                        // audit fields are set repeatedly on one entity and saved once;
                        // DateTime.Now records local server time.
                        CoverTemplate? getUpdateCoverTemplate = await _context.CoverTempates.FirstOrDefaultAsync(t => t.Id == updateCoverTemplateDto.CoverTemplateId);
                        if(getUpdateCoverTemplate != null)
                        {
                            getUpdateCoverTemplate.UpdatedAt = DateTime.Now;
                            getUpdateCoverTemplate.UpdatedById = userId;
                        }
                    }
                    // One save covers every added and changed coordinate and the template's audit
                    // fields together.
                    await _context.SaveChangesAsync();
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Coordinates updated successfully."
                    };
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status409Conflict,
                    Title = "Invalid coordinates! Please make sure you have proper coordinates."
                };
            }
            catch(Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }
    }
}
