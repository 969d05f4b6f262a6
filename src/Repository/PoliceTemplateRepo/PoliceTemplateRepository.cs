/*
 * Stores and serves police templates for a user's account group, where a user's ParentId (or,
 * lacking one, their own Id) is the owner id that every template's UserId holds. Reads check that
 * owner id, swap each template's FilePath for the value the object storage service returns for it,
 * and map entities to view DTOs through AutoMapper. Deletion clears a template's coordinates and
 * its reports with their cases in one transaction. Coordinate edits upsert by id and stamp the
 * template as updated. Every method catches exceptions and reports them as a ResponseType with a
 * 500 status and the exception message.
 */
using AutoMapper;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.PoliceTemplateDto.ViewPoliceTemplateDto;
using DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto;
using DataLayer.Dtos.ReportDto.UploadReportDtos;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.PoliceTemplateRepo
{
    /// <summary>
    /// Owner scoping is repeated in each method from the user id the caller passes in, so no state
    /// about the current user is kept between calls.
    /// </summary>
    public class PoliceTemplateRepository : IPoliceTemplateRepository
    {
        /// <summary>
        /// One context serves all methods, so entities loaded in one call stay tracked for the next
        /// call on the same instance.
        /// </summary>
        private readonly PrmsDbContext _context;
        private readonly IMapper _mapper;
        private readonly IObjectStorageService _objectStorageService;
        /// <summary>
        /// All three dependencies are injected and only stored here.
        /// </summary>
        public PoliceTemplateRepository(PrmsDbContext context, IMapper mapper, IObjectStorageService objectStorageService)
        {
            _context = context;
            _mapper = mapper;
            _objectStorageService = objectStorageService;
        }

        /// <summary>
        /// Creates the template row inside an explicit transaction, then reads it back to return it
        /// with a resolved FilePath. The caller supplies the stored file name.
        /// </summary>
        public async Task<ResponseType> UploadPoliceTemplate(CreatePoliceTemplateDto createPoliceTemplateDto, Guid userId, string fileName)
        {
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    // If no user has this id, user is null and the dereference below throws. The
                    // catch then returns a 500.
                    var user = await _context.Users.FindAsync(userId);

                    // A child account's template is owned by its parent, so everyone in the group
                    // sees it through the UserId filter used by the read methods.
                    var parentId = user.ParentId ?? user.Id;

                    var policeTemplate = new PoliceTemplate();
                    // Mapping into an existing instance fills only what the DTO maps. The fields
                    // set after it overwrite any mapped values.
                    _mapper.Map<CreatePoliceTemplateDto, PoliceTemplate>(createPoliceTemplateDto, policeTemplate);

                    policeTemplate.UserId = parentId;
                    policeTemplate.FileName = fileName;
                    // CreatedById keeps the real uploader even when UserId is the parent's id.
                    policeTemplate.CreatedById = userId;

                    policeTemplate.LogoPath = "";

                    _context.PoliceTemplates.Add(policeTemplate);

                    await _context.SaveChangesAsync();

                    // The commit comes before the storage lookup, so a storage failure after this
                    // point does not undo the insert.
                    transaction.Commit();

                    // The Id is read after SaveChangesAsync, once the saved entity carries its
                    // key.
                    Guid PId = policeTemplate.Id;

                    // This finds the same tracked instance that was just added. Assigning to its
                    // FilePath below changes that tracked entity, not only the response.
                    var NewPoliceTemplate = await _context.PoliceTemplates.Where(x => x.Id == PId).FirstOrDefaultAsync();
                    NewPoliceTemplate.FilePath = await _objectStorageService.GetObject(NewPoliceTemplate.FilePath, 30);

                    NewPoliceTemplate.LogoPath = "";

                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Template uploaded successfully.",
                        Data = NewPoliceTemplate
                    };

                }
                catch (Exception ex)
                {
                    // After Commit the context no longer has a current transaction. This check
                    // stops a failure in the post-commit lookup from trying to roll back a
                    // transaction that is already finished.
                    if (_context.Database.CurrentTransaction != null)
                        transaction.Rollback();

                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status500InternalServerError,
                        Title = ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// Returns one template with its placeholders, only if the template belongs to the caller's
        /// owner id. Each placeholder carries the coordinates it has on this template, or null
        /// coordinates if it has none there.
        /// </summary>
        public async Task<ResponseType> GetTemplateById(Guid templateId, Guid userId)
        {
            try
            {
                var getCurrentUser = await _context.Users.FindAsync(userId);
                // When the user is missing, ownerId is null and the template query below matches
                // no row, giving a 404.
                Guid? ownerId = getCurrentUser?.ParentId ?? getCurrentUser?.Id;

                var getPoliceTemplate = await _context.PoliceTemplates.Where(x => x.Id == templateId && x.UserId == ownerId).FirstOrDefaultAsync();

                if(getPoliceTemplate != null)
                {
                    getPoliceTemplate.FilePath = await _objectStorageService.GetObject(getPoliceTemplate.FilePath, 30);

                    // The list starts empty, so when no user is found no placeholders match and
                    // the DTO gets an empty list.
                    List<Guid> parentAndChildrens = new List<Guid>();

                    if (getCurrentUser != null)
                    {
                        // A child account looks up its parent, and a top-level account looks
                        // itself up. The ids selected from that query decide whose placeholders
                        // are loaded.
                        if (getCurrentUser.ParentId !=  null)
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

                    // Coordinates are eagerly loaded so the per-template filter below runs in
                    // memory without extra queries.
                    var getPlaceHolders = await _context.PlaceHolders.Where(x => parentAndChildrens.Contains(x.UserId))
                                                                         .Include(x => x.Coordinates)
                                                                         .ToListAsync();

                    ViewPoliceTemplateDto viewPoliceTemplateObj = new ViewPoliceTemplateDto();

                    _mapper.Map<PoliceTemplate, ViewPoliceTemplateDto>(getPoliceTemplate, viewPoliceTemplateObj);

                    viewPoliceTemplateObj.PlaceHolders = new List<ViewPlaceHoldersForTemplateDto>();

                    //get our placeholders
                    foreach (var placeHolder in getPlaceHolders)
                    {
                        ViewPlaceHoldersForTemplateDto viewPlaceHolderObj = new ViewPlaceHoldersForTemplateDto();

                        viewPlaceHolderObj.Id = placeHolder.Id;
                        viewPlaceHolderObj.Name = placeHolder.Name;

                        // A placeholder can have coordinates on many templates. Only the first one
                        // tied to this template is shown. Placeholders with none on it are still
                        // listed, with Coordinates left unset.
                        var getCoordinates = placeHolder.Coordinates.Where(x => x.PoliceTemplateId == getPoliceTemplate.Id).FirstOrDefault();

                        //map onto file coordinates(return back our original placeholder format)
                        if (getCoordinates != null)
                        {
                            viewPlaceHolderObj.Coordinates = new ViewCoordinatesForPoliceTemplateDto();
                            _mapper.Map<Coordinate, ViewCoordinatesForPoliceTemplateDto>(getCoordinates, viewPlaceHolderObj.Coordinates);
                        }

                        viewPoliceTemplateObj.PlaceHolders.Add(viewPlaceHolderObj);
                    }

                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Data = viewPoliceTemplateObj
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
        /// Lists the owner's templates one page at a time, newest first. The caller can filter by a
        /// text field chosen by filterBy and by inclusive created or updated date ranges. It
        /// returns paging metadata beside the page's DTOs.
        /// </summary>
        public async Task<ResponseType> GetAllTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate)
        {
            try
            {
                User user = await _context.Users.FindAsync(userId);

                // A missing user makes this dereference throw, and the catch returns a 500.
                Guid parentId = user.ParentId ?? user.Id;

                // Ordering is applied before the filters below. The Where calls added later narrow
                // the ordered query, and EF translates it as one SQL statement.
                var policeTemplateQuery = _context.PoliceTemplates.Include(x => x.CreatedBy)
                    .Include(x => x.UpdatedBy)
                    .OrderByDescending(x => x.CreatedAt)
                 .Where(x => x.UserId == parentId)
                 .AsQueryable();


                // Values of filterBy outside 1 to 3 skip text filtering. An empty query ignores
                // filterBy entirely.
                if (!string.IsNullOrEmpty(query) && filterBy > 0)
                {
                    switch (filterBy)
                    {
                        case 1:
                            // Both sides are lowercased, so the match ignores case whatever the
                            // database collation is. For example, "TRAF" matches "Traffic Stop".
                            policeTemplateQuery = policeTemplateQuery.Where(x => x.Name.ToLower().Contains(query.ToLower()));
                            break;
                        case 2:
                            // Matches the query against either the creator's first or last name.
                            // Templates with no creator are excluded when this filter is active.
                            policeTemplateQuery = policeTemplateQuery.Where(x => x.CreatedBy != null && (x.CreatedBy.FirstName.ToLower().Contains(query.ToLower()) || x.CreatedBy.LastName.ToLower().Contains(query.ToLower())));
                            break;
                        case 3:
                            policeTemplateQuery = policeTemplateQuery.Where(x => x.UpdatedBy != null && (x.UpdatedBy.FirstName.ToLower().Contains(query.ToLower()) || x.UpdatedBy.LastName.ToLower().Contains(query.ToLower())));
                            break;
                    }
                }

                // A date range is applied only when both ends are given and both parse. If one end
                // is missing or fails to parse, the range is dropped silently rather than
                // rejected.
                if (!string.IsNullOrEmpty(fromCreate) && !string.IsNullOrEmpty(toCreate))
                {
                    DateTime fromCreateDate;
                    DateTime toCreateDate;
                    bool isValidfromCreateDate = DateTime.TryParse(fromCreate, out fromCreateDate);
                    bool isValidtoCreateDate = DateTime.TryParse(toCreate, out toCreateDate);

                    if (isValidfromCreateDate && isValidtoCreateDate)
                    {
                        // The bounds are inclusive. A date-only string such as "2020-05-10" parses
                        // to midnight, so an upper bound written that way excludes later times on
                        // that day.
                        policeTemplateQuery = policeTemplateQuery.Where(x => x.CreatedAt >= fromCreateDate && x.CreatedAt <= toCreateDate);
                    }


                }

                if (!string.IsNullOrEmpty(fromUpdate) && !string.IsNullOrEmpty(toUpdate))
                {
                    DateTime fromUpdateDate;
                    DateTime toUpdateDate;

                    bool isValidfromUpdateDate = DateTime.TryParse(fromUpdate, out fromUpdateDate);
                    bool isValidtoUpdateDate = DateTime.TryParse(toUpdate, out toUpdateDate);

                    if (isValidfromUpdateDate && isValidtoUpdateDate)
                    {
                        policeTemplateQuery = policeTemplateQuery.Where(x => x.UpdatedAt >= fromUpdateDate && x.UpdatedAt <= toUpdateDate);
                    }
                }

                // pageNo is zero-based. For example, pageNo 2 with pageSize 10 skips 20 rows.
                int skip = pageNo * pageSize;

                // Counts after all filters and before paging, so totalRecords reflects the
                // filtered set.
                int totalCount = policeTemplateQuery.Count();

                // Continuing the example with 25 matching rows: 25 > 30 is false so hasNext is
                // false, hasPrevious is true, and totalPages is ceil(2.5) = 3.
                bool hasNext = totalCount > skip + pageSize;
                bool hasPrevious = pageNo > 0;
                int totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

                // Count and ToList here run synchronously against the database, unlike the async
                // calls elsewhere in this class.
                var quriedPoliceTemplate = policeTemplateQuery.Skip(skip).Take(pageSize).ToList();

                // A page past the end, or no matches at all, returns 404 rather than an empty list
                // with metadata.
                if (quriedPoliceTemplate.Count > 0)
                {
                    List<ViewAllPoliceTemplatesDto> listViewPoliceTemplateDtos = new List<ViewAllPoliceTemplatesDto>();

                    foreach (var policeTemplate in quriedPoliceTemplate)
                    {
                        ViewAllPoliceTemplatesDto viewPoliceTemplateDtoObj = new ViewAllPoliceTemplatesDto();

                        // The tracked entity's FilePath is replaced before mapping, so the DTO
                        // gets the storage service's value instead of the stored path.
                        policeTemplate.FilePath = await _objectStorageService.GetObject(policeTemplate.FilePath, 30);

                        _mapper.Map<PoliceTemplate, ViewAllPoliceTemplatesDto>(policeTemplate, viewPoliceTemplateDtoObj);

                        // Names are joined only when at least one part exists. Trim removes the
                        // space left when one part is null, and a user with neither name gives
                        // null.
                        viewPoliceTemplateDtoObj.CreatedBy = (policeTemplate.CreatedBy?.FirstName != null || policeTemplate.CreatedBy?.LastName != null) ? (policeTemplate.CreatedBy?.FirstName + " " + policeTemplate.CreatedBy?.LastName).Trim() : null;

                        viewPoliceTemplateDtoObj.CreatedAt = policeTemplate.CreatedAt;

                        // Here the joined name is not trimmed, so a missing first or last name
                        // leaves a leading or trailing space.
                        viewPoliceTemplateDtoObj.UpdatedBy = (policeTemplate.UpdatedBy?.FirstName != null || policeTemplate.UpdatedBy?.LastName != null) ? policeTemplate.UpdatedBy?.FirstName + " " + policeTemplate.UpdatedBy?.LastName : null;

                        viewPoliceTemplateDtoObj.UpdatedAt = policeTemplate.UpdatedAt;

                        listViewPoliceTemplateDtos.Add(viewPoliceTemplateDtoObj);
                    }

                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Police tempalates retrieved successfully.",
                        Data = new
                        {
                            hasNext = hasNext,
                            hasPrevious = hasPrevious,
                            currentPage = pageNo,
                            totalRecords = totalCount,
                            totalPages = totalPages,
                            policeTemplateList = listViewPoliceTemplateDtos
                        }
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
                Console.WriteLine(ex.Message);
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns null when no user has the id. FindAsync may serve an already tracked entity
        /// without a query.
        /// </summary>
        public async Task<User> GetUserAsync(Guid userId)
        {
            return await _context.Users.FindAsync(userId);
        }

        /// <summary>
        /// Deletes a template owned by the caller's owner id, along with its coordinates and its
        /// reports, in one transaction. It returns the removed template's file and logo paths in
        /// the response data.
        /// </summary>
        public async Task<ResponseType> DeleteTemplateById(Guid templateId, string password, Guid userId)
        {
            using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    DeletePoliceTemplateDto deleteTemplateObj = new DeletePoliceTemplateDto();
                    var currentUser = await _context.Users.FindAsync(userId);
                    Guid? ownerId = currentUser?.ParentId ?? currentUser?.Id;
                    // Filtering by owner makes a template from another account look the same as a
                    // missing one: both give 404.
                    var getPoliceTemplate = await _context.PoliceTemplates.Where(x => x.Id == templateId && x.UserId == ownerId).FirstOrDefaultAsync();

                    if (getPoliceTemplate != null)
                    {
                        // The paths are copied before removal so they can still be returned after
                        // the row is gone.
                        deleteTemplateObj.FilePath = getPoliceTemplate.FilePath;
                        deleteTemplateObj.LogoPath = getPoliceTemplate.LogoPath;

                        // Existence checks avoid loading rows when there is nothing to remove.
                        // Either kind of dependent rows triggers the cleanup block.
                        bool coordinatesExist = await _context.Coordinates.AnyAsync(x => x.PoliceTemplateId == templateId);

                        // Check if any reports are related to the template
                        bool reportsExist = await _context.Reports.AnyAsync(rep => rep.PoliceTemplateId == templateId);

                        if (coordinatesExist || reportsExist)
                        {
                           
                            if (coordinatesExist)
                            {
                                var coordinatesRemove = await _context.Coordinates.Where(x => x.PoliceTemplateId == templateId).ToListAsync();
                                _context.Coordinates.RemoveRange(coordinatesRemove);
                            }

                            if (reportsExist)
                            {
                                // Cases are loaded with their marketing and log rows so they are
                                // tracked beside the reports being removed.
                                var reports = await _context.Reports
                                            .Where(rep => rep.PoliceTemplateId == templateId)
                                            .Include(c => c.Cases)
                                            .ThenInclude(cm => cm.CaseMarketings)
                                            .Include(c => c.Cases)
                                            .ThenInclude(cl => cl.CaseLogs)
                                            .ToListAsync();

                                _context.Reports.RemoveRange(reports);
                            }  
                        }

                        // The template is removed after its dependents are queued, and one
                        // SaveChangesAsync sends every delete under the transaction.
                        _context.Remove(getPoliceTemplate);
                        await _context.SaveChangesAsync();

                        transaction.Commit(); // Commit the transaction if everything succeeds

                        return new ResponseType()
                        {
                            StatusCode = StatusCodes.Status200OK,
                            Title = "Deleted successfully.",
                            Data = deleteTemplateObj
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
                    // Any failure, including in SaveChangesAsync, undoes every delete from this
                    // call before the 500 is returned.
                    transaction.Rollback();
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status500InternalServerError,
                        Title = ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// Upserts the coordinates in the DTO for one template and stamps the template with the
        /// time and the user of the change. An empty coordinate list is refused with 403, and a
        /// null list throws and returns 500.
        /// </summary>
        public async Task<ResponseType> UpdatePoliceTemplate(UpdatePoliceTemplateDto updatePoliceTemplateDto, Guid userId)
        {
            try
            {
                if (updatePoliceTemplateDto.updateCoordinatesDtos.Count > 0)
                {
                    var currentUser = await _context.Users.FindAsync(userId);
                    Guid? ownerId = currentUser?.ParentId ?? currentUser?.Id;
                    var coordinateIds = updatePoliceTemplateDto.updateCoordinatesDtos.Select(c => c.Id).ToList();
                    // Refuses the whole batch with 404 if the template is not the caller's, or if
                    // any given coordinate id already belongs to another template. Ids that match
                    // no row pass this check and are inserted below as new coordinates.
                    if (!await _context.PoliceTemplates.AnyAsync(t => t.Id == updatePoliceTemplateDto.PoliceTemplateId && t.UserId == ownerId)
                        || await _context.Coordinates.AnyAsync(c => coordinateIds.Contains(c.Id) && c.PoliceTemplateId != updatePoliceTemplateDto.PoliceTemplateId))
                    {
                        return new ResponseType()
                        {
                            StatusCode = StatusCodes.Status404NotFound,
                            Title = "Data not found."
                        };
                    }

                    foreach (var coordinate in updatePoliceTemplateDto.updateCoordinatesDtos)
                    {
                        // Each id is looked up one at a time. A match is updated in place through
                        // the mapper, and a miss becomes a new row tied to this template.
                        var checkCoordinatesExist = await _context.Coordinates
                           .FirstOrDefaultAsync(c => c.Id == coordinate.Id);
                        if (checkCoordinatesExist != null)
                        {
                            _mapper.Map<UpdateCoordinatesDto, Coordinate>(coordinate, checkCoordinatesExist);
                        }
                        else
                        {
                            var coordinateNew = new Coordinate();

                            _mapper.Map<UpdateCoordinatesDto, Coordinate>(coordinate, coordinateNew);

                            // Set after mapping so the new row always points at the requested
                            // template, whatever the DTO mapping holds.
                            coordinateNew.PoliceTemplateId = updatePoliceTemplateDto.PoliceTemplateId;

                            _context.Coordinates.Add(coordinateNew);
                        }

                        // The template is fetched again on each pass, but after the first pass the
                        // context returns the same tracked instance, so the stamp ends up the
                        // same.
                        var getPoliceTemplate = await _context.PoliceTemplates
                            .Where(t => t.Id == updatePoliceTemplateDto.PoliceTemplateId)
                            .FirstOrDefaultAsync();

                        if (getPoliceTemplate != null)
                        {
                            // DateTime.Now is local server time.
                            getPoliceTemplate.UpdatedAt = DateTime.Now;
                            getPoliceTemplate.UpdatedById = userId;
                        }
                    }

                    // Every upsert and the timestamp are saved in one SaveChangesAsync, which EF
                    // Core applies atomically, so no explicit transaction is opened here.
                    await _context.SaveChangesAsync();
                    
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Police template updated successfully."
                    };
                }
                else
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status403Forbidden,
                        Title = "No coordinates found! please provide proper coordinates."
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

        /// <summary>
        /// Removes a single coordinate by its key, with no template or owner check, and returns 404
        /// when the key matches nothing.
        /// </summary>
        public async Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid)
        {
            try
            {
                // FindAsync checks tracked entities before querying, so a coordinate already
                // loaded in this context is found without a database round trip.
                var coordinate = await _context.Coordinates.FindAsync(coordinateid);

                if (coordinate != null)
                {
                    _context.Coordinates.Remove(coordinate);
                    await _context.SaveChangesAsync();

                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Coordianates removed successfully."
                    };
                }
                else
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Coordianates not found."
                    };
                }
            }
            catch(Exception ex)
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
