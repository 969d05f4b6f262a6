/*
 * Serves report files and the cases extracted from them to the API layer, reading and writing
 * through one EF Core context and resolving stored file paths through an object storage service.
 * Listing methods build a query, filter it, count it for paging and then fetch one page, while
 * detail methods project a single report or case into view DTOs. Case methods change
 * qualification, verification, conversion and finalization state, and several of them add CaseLog
 * rows in the same save. Passenger edits parse the case's ExtraData JSON array, change it in
 * memory and write the whole array back as text. Most public methods catch any exception and
 * return it as a 500 ResponseType whose Title is the exception message.
 */
using AutoMapper;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.ReportDto;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using GarsaLia.Configurations;
using Microsoft.Extensions.Configuration;
using DataLayer.Utils;
using DataLayer.Models;
using Microsoft.AspNetCore.Http;
using DataLayer.Dtos.FileDto.ViewFileDtos;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Dtos.FileDto.ViewCaseDtos;

namespace DataLayer.Repository.FileRepo
{
    /// <summary>
    /// Each public method opens its own query on the shared context. Methods returning ResponseType
    /// put a status code in it instead of throwing, while the entity getters, GetCasePathsAsync and
    /// the bool-returning FinalizeCase overload return raw values to the caller.
    /// </summary>
    public class FileRepo : IFileRepo
    {
        /// <summary>
        /// Shared unit of work for every method here. Entities loaded through it are
        /// change-tracked, so changes made to them are written by the next SaveChangesAsync on this
        /// same instance.
        /// </summary>
        private readonly PrmsDbContext _context;
        /// <summary>
        /// Used with a path and the argument 30 to produce the value sent back in place of a stored
        /// template logo, case file or report file path.
        /// </summary>
        private readonly IObjectStorageService _objectStorageService;
        private readonly IConfiguration _configuration;

        public FileRepo(PrmsDbContext context, IObjectStorageService objectStorageService, IConfiguration configuration)
        {
            _context = context;
            _objectStorageService = objectStorageService;
            _configuration = configuration;
        }

        /// <summary>
        /// Pages through the reports of every police template owned by the caller's account, with
        /// optional text and date filters and per-report case statistics. pageNo is zero-based. The
        /// whole chain stays an IQueryable until Count and ToListAsync, so the filtering and paging
        /// run in the database.
        /// </summary>
        public async Task<ResponseType> GetAllFiles(Guid userId, int pageNo, int pageSize, string query = "", int filterBy = 0, string uploadedFrom = "", string uploadedTo = "")
        {
            try
            {
                // A user with a ParentId sees the templates of the parent account, and a top-level
                // user sees their own. A user id that is not found makes user.ParentId throw,
                // which ends in the 500 response.
                var user = await _context.Users.FindAsync(userId);
                var parentId = user.ParentId ?? user.Id;

                var policeTemplates = _context.PoliceTemplates.Where(pt=>pt.UserId == parentId);

                // One row per report. Verified holds the raw count of verified cases as a string
                // at this point and is turned into a percentage after the page has been loaded.
                var files = policeTemplates.SelectMany(pt=> pt.Reports.Select(r=> new ViewAllFilesDto
                {
                    ReportId = r.Id,
                    FileName = r.Name,
                    Town = pt.Name,
                    CreatedBy = pt.CreatedBy != null? pt.CreatedBy.FirstName: "",
                    UploadDate = r.CreatedAt,
                    AvoidedMessage = r.AvoidMessage,
                    IsAvoided = r.IsAvoided,
                    AvoidedBy = r.AvoidedBy != null ? string.Format("{0} {1}", r.AvoidedBy.FirstName, r.AvoidedBy.LastName) : "",
                    AvoidedDate = r.AvoidAt != null? r.AvoidAt.ToString("dd MMM, yyyy hh:mm tt") : "",
                    TotalCases = r.Cases.Count(),
                    Verified = r.Cases.Count(x=> x.VerificationStatus == CaseVerificationStatuses.Verified).ToString(),
                    Qualified = r.Cases.Count(x=> x.QualificationStatus==  QualificationStatuses.Qualified),
                    UnQualified = r.Cases.Count(x=> x.QualificationStatus==  QualificationStatuses.UnQualified),
                    StandBy = r.Cases.Count(x=> x.QualificationStatus==  QualificationStatuses.StandBy),
                    AccidentDate = r.ReportDate
                }));

                // filterBy 1 matches the file name and 2 matches the town (template name), both as
                // case-insensitive substring tests. Any other filterBy value, or an empty query,
                // leaves the list unfiltered.
                if(!string.IsNullOrEmpty(query) && filterBy>0)
                {
                    switch(filterBy)
                    {
                        case 1:
                        files = files.Where(x => x.FileName.ToLower().Contains(query.ToLower()));
                        break;

                        case 2:
                        files = files.Where(x => x.Town.ToLower().Contains(query.ToLower()));
                        break;
                    }
                }

                // The filter applies only when both bounds are given and both parse. It compares
                // the date part of AccidentDate (the report's ReportDate) with both bounds
                // inclusively, not UploadDate.
                if (!string.IsNullOrEmpty(uploadedFrom) && !string.IsNullOrEmpty(uploadedTo))
                {
                    DateTime uploadedFromDate, uploadedToDate;
                    if (DateTime.TryParse(uploadedFrom, out uploadedFromDate)
                        && DateTime.TryParse(uploadedTo, out uploadedToDate))
                    {
                        files = files.Where(x => x.AccidentDate.Date >= uploadedFromDate && x.AccidentDate.Date <= uploadedToDate);
                    }
                }

                // Example: pageNo 2 and pageSize 10 skip 20 rows. With 25 matches hasNext is 25 >
                // 30, which is false, hasPrevious is true, and TotalPages is ceil(25 / 10) = 3.
                var skipCount = pageNo * pageSize;
                var totalCount = files.Count();
                var hasNextPage = totalCount > skipCount + pageSize;
                var hasPreviousPage = pageNo > 0;
                var totalItems = totalCount;

                var totalPages = (int)Math.Ceiling((double)totalItems / pageSize);
                

                // The newest-first ordering comes before Skip and Take so that consecutive pages
                // do not overlap or skip rows.
                var data = await files.OrderByDescending(x => x.UploadDate).Skip(skipCount).Take(pageSize).ToListAsync();
                
                // Example: 2 verified cases out of 3 gives 2 / 3 * 100 = 66.67, which formats as
                // "67%". A report with no cases gets "0%", so no division by zero happens.
                foreach(var t in data)
                {
                    if(t.TotalCases>0)
                        t.Verified = (double.Parse(t.Verified) / t.TotalCases * 100).ToString("0") + "%";
                    else
                        t.Verified = "0%";
                }

                // An empty page returns 404. This includes a pageNo past the last page even when
                // other pages hold data.
                if (data.Count > 0)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = new
                        {
                            HasNext = hasNextPage,
                            HasPrevious = hasPreviousPage,
                            PageNo = pageNo,
                            TotalItems = totalItems,
                            TotalPages = totalPages,
                            Templates = data.OrderByDescending(x=> x.UploadDate)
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
        /// Sets a case's qualification status, keeps only the matching status date, and records a
        /// CaseLog entry with the caller's message.
        /// </summary>
        public async Task<ResponseType> UpdateQualification(Guid caseId, UpdateQualificationDto updateQualificationDto, Guid userId)
        {
            try
            {
                var getUser = await _context.Users.FindAsync(userId);
                if (getUser is not null)
                {
                    // The log entry is added to the context before the case is looked up. When the
                    // case is missing, the method returns 404 without calling SaveChangesAsync
                    // here.
                    CaseLog logObj = new CaseLog();
                    logObj.UserId = userId;
                    logObj.QualificationStatus = updateQualificationDto.status;
                    logObj.CaseId = caseId;
                    logObj.Message = updateQualificationDto.Message;
                    _context.CaseLogs.Add(logObj);

                    var getCase = await _context.Cases.FindAsync(caseId);
                    if (getCase != null)
                    {
                        getCase.QualificationStatus = updateQualificationDto.status;
                        getCase.UpdatedAt = DateTime.UtcNow;
                       

                        // Only one of the three status dates stays set: the one for the new
                        // status, set to local time with DateTime.Now, while UpdatedAt uses UTC. A
                        // status other than these three changes none of the dates.
                        if(updateQualificationDto.status == QualificationStatuses.Qualified)
                        {
                            getCase.StandByDate=null;
                            getCase.UnQualifiedDate=null;
                            getCase.QualifiedDate = DateTime.Now;
                        }
                        if (updateQualificationDto.status == QualificationStatuses.UnQualified)
                        {
                            getCase.StandByDate = null;
                            getCase.QualifiedDate = null;
                            getCase.UnQualifiedDate = DateTime.Now;
                        }
                        if (updateQualificationDto.status == QualificationStatuses.StandBy)
                        {
                            getCase.QualifiedDate = null;
                            getCase.UnQualifiedDate = null;
                            getCase.StandByDate = DateTime.Now;
                        }

                        _context.Cases.Update(getCase);
                    }
                    else
                    {
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status404NotFound,
                            Title = "Data not found."
                        };
                    }
                    // This one save writes the new log row and the case change together.
                    await _context.SaveChangesAsync();
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Case status successfully updated!",
                        Data = new
                        {
                            Log = logObj,
                            Case = getCase
                        }
                    };
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "User not found."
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
        /// Returns one report's header data, its case statistics and one page of its cases, ordered
        /// by the first page number of each case.
        /// </summary>
        public async Task<ResponseType> ViewReportById(Guid reportId, int pageNo, int pageSize)
        {
            try
            {
                var skipCount = pageNo * pageSize;
                // Include loads every case of the report into memory, so the ordering, paging and
                // counts below run on that list rather than in the database.
                var report = await _context.Reports.Where(x => x.Id == reportId).Include(x => x.PoliceTemplate)
                    .Include(x=> x.Cases).FirstOrDefaultAsync();
              
                if (report != null)
                {
                    // Pages is read as "first-last". For example, "12-15" sorts under 12. A null
                    // Pages or a non-numeric start sorts under int.MaxValue and so goes after all
                    // numbered cases.
                    var cases = report.Cases.OrderBy(x=> int.TryParse(x.Pages?.Split('-')[0], out var first) ? first : int.MaxValue).Skip(skipCount).Take(pageSize).ToList();
                    var casesCount = report.Cases.Count();
                    var r = new ViewReportDto();
                    r.Cases=new List<ViewAllCasesDto>();
                    r.TemplateName = report.PoliceTemplate.Name;
                    // Replaces the template's stored logo path with the value the object storage
                    // service returns for it.
                    r.TemplateLogo = await _objectStorageService.GetObject(report.PoliceTemplate.LogoPath, 30);
                    r.ReportName = report.Name;
                    // FileSize is formatted with one decimal place, so 3.14 becomes "3.1 MB".
                    r.FileSize = report.FileSize.ToString("0.0") + " MB";
                    r.TotalPages=report.TotalPages;
                    // TotalCases is copied from the stored report field, while the paging below
                    // counts the cases actually loaded for the report.
                    r.TotalCases=report.TotalCases;
                    r.ReportDate = report.ReportDate;
                    r.VerifiedCases = report.Cases.Count(x => x.VerificationStatus == CaseVerificationStatuses.Verified);
                    r.UnVerifiedCases = report.Cases.Count(x => x.VerificationStatus == CaseVerificationStatuses.UnVerified);
                    r.QualifiedCases = report.Cases.Count(x => x.QualificationStatus == QualificationStatuses.Qualified);
                    r.UnQualifiedCases = report.Cases.Count(x => x.QualificationStatus == QualificationStatuses.UnQualified);
                    r.StandByCases = report.Cases.Count(x => x.QualificationStatus == QualificationStatuses.StandBy);

                    foreach (var c in cases)
                    {
                        var e = new ViewAllCasesDto();
                        e.CaseId = c.Id;
                        e.ClientName = c.ClientName;
                        e.CaseNo= c.CaseNo;
                        e.Pages=c.Pages;
                        e.VerificationStatus = c.VerificationStatus;
                        e.QualificationStatus = c.QualificationStatus;
                        e.Status = c.Status;
                        e.IsProcessing = c.IsProcessing;
                        // Holds the enum name when an extraction method is set, and an empty
                        // string otherwise.
                        e.CaseExtractionMethod = c.CaseExtractionMethod.HasValue ?c.CaseExtractionMethod.ToString() : "";
                        e.IsConverted = c.IsConverted;
                        r.Cases.Add(e);
                    }
                    
                    // Paging follows the same rule as GetAllFiles. For example, 25 cases with
                    // pageNo 2 and pageSize 10 give hasNext false and 3 total pages.
                    var hasNextPage = casesCount > skipCount + pageSize;
                    var hasPreviousPage = pageNo > 0;
                    var totalItems = casesCount;

                    var totalPages = (int)Math.Ceiling((double)totalItems / pageSize);
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = new
                        {
                            HasNext = hasNextPage,
                            HasPrevious = hasPreviousPage,
                            PageNo = pageNo,
                            TotalItems = totalItems,
                            TotalPages = totalPages,
                            Report = r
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
        /// Marks a case as converted only when it is both Qualified and Verified, and stamps the
        /// conversion time in UTC.
        /// </summary>
        public async Task<ResponseType> ConvertCase(Guid caseId)
        {
            try
            {
                var c = await _context.Cases.FindAsync(caseId);
                if (c is null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Case not found."
                    };
                }

                // The qualification test runs first, so a case that is neither qualified nor
                // verified gets the "not qalified" 409.
                if (c.QualificationStatus != QualificationStatuses.Qualified || c.VerificationStatus != CaseVerificationStatuses.Verified)
                {
                    if (c.QualificationStatus != QualificationStatuses.Qualified)
                    {
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status409Conflict,
                            Title = "Case is not qalified."
                        };
                    }
                    else if (c.VerificationStatus != CaseVerificationStatuses.Verified)
                    {
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status409Conflict,
                            Title = "Case is not verified."
                        };
                    }
                }

                c.IsConverted = true;
                c.IsConvertedDate = DateTime.UtcNow;
                _context.Cases.Update(c);
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Case converted successfully."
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
        /// Marks a case as verified and adds a log entry that names the user who did it.
        /// </summary>
        public async Task<ResponseType> VerifyCase(Guid caseId, Guid userId)
        {
            try
            {
                var user = await _context.Users.FindAsync(userId);
                var getCase = await _context.Cases.FindAsync(caseId);
                if (getCase != null)
                {
                    // There are two separate saves. The verification is committed before the log
                    // entry is built and saved.
                    getCase.VerificationStatus = CaseVerificationStatuses.Verified;
                    getCase.UpdatedAt = DateTime.UtcNow;
                    _context.Cases.Update(getCase);
                    await _context.SaveChangesAsync();

                    CaseLog c = new CaseLog();
                    // The log stores this action as QualificationStatuses.Verified in its
                    // QualificationStatus field, alongside the real qualification values written
                    // by the other methods.
                    c.QualificationStatus = QualificationStatuses.Verified;
                    c.Message = $"{user.FirstName} marked this case as verified.";
                    c.UserId = userId;
                    c.CaseId=caseId;
                    _context.CaseLogs.Add(c);
                    await _context.SaveChangesAsync();

                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Case verified successfully.",
                        Data = getCase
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
        /// Returns one case with its parsed JSON data and logs, the id of the next case in page
        /// order, and the storage value for its file.
        /// </summary>
        public async Task<ResponseType> ViewCaseById(Guid caseId)
        {
            try
            {
                // The JSON parsing runs in the final projection. ExtractedData must hold a JSON
                // object, or Parse throws and the method returns 500. An empty ExtraData becomes
                // an empty array.
                var getCase = await _context.Cases.Where(c => c.Id == caseId).Select(c => new ViewCaseDto
                {
                    Id = c.Id,
                    ReportId = c.ReportId,
                    CaseName = c.CaseName,
                    ClientName = c.ClientName,
                    CaseNo = c.CaseNo,
                    Pages = c.Pages,
                    ExtractedData = JObject.Parse(c.ExtractedData),
                    ExtraData = string.IsNullOrEmpty(c.ExtraData) ? new JArray() : JArray.Parse(c.ExtraData),
                    FilePath = c.FilePath,
                    VerificationStatus = c.VerificationStatus,
                    Status = c.Status,
                    QualificationStatus = c.QualificationStatus,
                    FinalizedDate = c.FinalizedDate,
                    CreatedAt = c.CreatedAt,
                    CaseTypeId = c.CaseTypeId,
                    CaseType = c.CaseType,
                    IsConverted = c.IsConverted,
                    
                    CaseLogs = c.CaseLogs.Select(cl => new ViewCaseLogs
                    {
                        Id = cl.Id,
                        QualificationStatus = cl.QualificationStatus,
                        Message = cl.Message,
                        UserName = $"{cl.User.FirstName} {cl.User.LastName}",
                        CreatedAt = cl.CreatedAt
                    }).ToList()
                }).FirstOrDefaultAsync();

                if (getCase == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No such case found with the provided case id."
                    };
                }

                // Loads every case of the same report so that the next case can be found by page
                // order.
                var cases = await _context.Reports.Where(x => x.Id == getCase.ReportId).SelectMany(x => x.Cases).ToListAsync();
                
                // Only cases whose Pages contains "-" take part, ordered by the number before the
                // dash. A start that is not numeric sorts under int.MaxValue and goes last.
                var ids = cases.Where(c => c.Pages!=null &&c.Pages.Contains("-")).OrderBy(c => int.TryParse(c.Pages.Split('-')[0], out var first) ? first : int.MaxValue).Select(c=> c.Id).ToList();

                // Example: with ordered ids [A, B, C] and the current case B, SkipWhile leaves [B,
                // C] and Skip(1) yields C. For the last case, or a case left out by the "-"
                // filter, this gives the default Guid value.
                getCase.NextCaseId = ids.SkipWhile(id => id != getCase.Id).Skip(1).FirstOrDefault();
                if (getCase != null)
                {
                    // The stored file path is replaced by the value the object storage service
                    // returns before the DTO is sent.
                    getCase.FilePath = await _objectStorageService.GetObject(getCase.FilePath, 30);

                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Data = getCase
                    };
                }

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "No such case found with the provided case id."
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
        /// Changes only the case's CaseTypeId. The case is tracked after the query, so
        /// SaveChangesAsync writes the change without an Update call.
        /// </summary>
        public async Task<ResponseType> UpdateCaseType(Guid caseId, UpdateCaseTypeDto updateCaseTypeDto)
        {
            try
            {
                var getCase = await _context.Cases.Where(c => c.Id == caseId).FirstOrDefaultAsync();
                if (getCase == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No such case found with the provided id."
                    };
                }

                getCase.CaseTypeId = updateCaseTypeDto.CaseTypeId;
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Case type updated successfully."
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
        /// Appends one passenger object to the case's ExtraData JSON array. A missing or empty
        /// ExtraData starts a new array.
        /// </summary>
        public async Task<ResponseType> AddNewPassenger(AddNewPassengerDto addNewPassengerDto)
        {
            try
            {
                var getCase = await _context.Cases.Where(c => c.Id == addNewPassengerDto.CaseId).FirstOrDefaultAsync();
                if (getCase == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No such case found with the provided id."
                    };
                }

                JArray passengers;
                if(string.IsNullOrEmpty(getCase.ExtraData))
                {
                    passengers = new JArray();
                }
                else
                {
                    passengers = JArray.Parse(getCase.ExtraData);
                }
                
                // The new object gets a generated numeric Id first, followed by every key and
                // value from the request. A request key named "Id" makes JObject.Add throw on the
                // duplicate name, which ends in the 500 response.
                JObject keyValuePairs = new JObject();
                keyValuePairs.Add(new JProperty("Id",GenerateRandomNumber()));
                
                foreach(var pass in addNewPassengerDto.Passengers)
                {
                    keyValuePairs.Add(new JProperty(pass.Key, pass.Value));
                }
                                    
                passengers.Add(keyValuePairs);

                // The whole array is serialized back, so ExtraData always holds the complete
                // passenger list.
                getCase.ExtraData = passengers.ToString(); 

                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "New passenger added successfully."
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
        /// Random.Next excludes its upper bound, so the result lies from 9999 to 999,999,999
        /// inclusive.
        /// </summary>
        private int GenerateRandomNumber()
        {
            Random random = new Random();
            return random.Next(9999, 1000000000);
        }

        /// <summary>
        /// Updates the passenger in ExtraData whose Id matches the request's "Id" entry, copying
        /// every request pair onto it.
        /// </summary>
        public async Task<ResponseType> UpdatePassenger(Guid caseId, UpdatePassengerDto updatePassengerDto)
        {
            try
            {
                var getCase = await _context.Cases.Where(c => c.Id == caseId).FirstOrDefaultAsync();
                if (getCase == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No such case found with the provided id."
                    };
                }

                // A case with no passenger data returns 404, and nothing is changed.
                if (string.IsNullOrEmpty(getCase.ExtraData))
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No such case details found for this particular case."
                    };
                }

                JArray passengers = JArray.Parse(getCase.ExtraData);
                // Only the request's "Id" pair selects a target. The passenger's stored Id is read
                // as a string, so a stored 123456 matches a request value of "123456".
                foreach(var passenger in updatePassengerDto.Passengers)
                {
                    var p = passengers.ToList();
                    foreach(var a in p)
                    {
                        if(passenger.Key == "Id" && a.Value<string>("Id") == passenger.Value)
                        {
                            foreach(var psngr in updatePassengerDto.Passengers)
                            {
                                // Every request pair is written onto the matched object, including
                                // Id itself. This overwrites existing keys and adds keys the
                                // passenger did not have before.
                                a[psngr.Key] = psngr.Value;
                            }
                        }
                    }
                }
                getCase.ExtraData = passengers.ToString();
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Passenger updated successfully."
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
        /// Removes every passenger in ExtraData whose Name equals a "Name" value in the request.
        /// </summary>
        public async Task<DataLayer.Utils.ResponseType> RemovePassenger(Guid caseId, RemovePassengerDto removePassengerDto)
        {
            try
            {
                var getCase = await _context.Cases.Where(c => c.Id == caseId).FirstOrDefaultAsync();
                if (getCase == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No such case found with the provided id."
                    };
                }

                // With no passenger data there is nothing to remove, so the method reports success
                // without saving.
                if (string.IsNullOrEmpty(getCase.ExtraData))
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Passenger removed successfully."
                    };
                }

                JArray passengers = JArray.Parse(getCase.ExtraData);
                foreach (var passenger in removePassengerDto.Passengers)
                {
                    // Request pairs with any key other than "Name" are ignored.
                    if(passenger.Key == "Name")
                    {
                        // The loop runs over a snapshot list because removing items from the
                        // JArray while enumerating it directly would throw. Every passenger with
                        // an equal Name is removed, not just the first.
                        var p = passengers.ToList();
                        foreach (var a in p)
                        {
                            if (a.Value<string>("Name") == passenger.Value)
                            {
                                passengers.Remove(a);
                            }
                        }
                    }
                }
                getCase.ExtraData = passengers.ToString();
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Passenger removed successfully."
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
        /// Works like UpdateQualification, but the status and message arrive as separate arguments,
        /// and a missing case returns 404 before anything is added to the context.
        /// </summary>
        public async Task<ResponseType> QualifyCase(Guid caseId, QualificationStatuses status, Guid userId, string message)
        {
            try
            {
                var getCase = await _context.Cases.FindAsync(caseId);
                if (getCase != null)
                {
                    getCase.QualificationStatus = status;
                    getCase.UpdatedAt = DateTime.UtcNow;

                    if (status == QualificationStatuses.Qualified)
                    {
                        getCase.StandByDate = null;
                        getCase.UnQualifiedDate = null;
                        getCase.QualifiedDate = DateTime.Now;
                    }

                    if (status == QualificationStatuses.UnQualified)
                    {
                        getCase.StandByDate = null;
                        getCase.QualifiedDate = null;
                        getCase.UnQualifiedDate = DateTime.Now;
                    }

                    if (status == QualificationStatuses.StandBy)
                    {
                        getCase.QualifiedDate = null;
                        getCase.UnQualifiedDate = null;
                        getCase.StandByDate = DateTime.Now;
                    }

                    _context.Cases.Update(getCase);

                    // The log row is added before the single save, so the case change and its log
                    // are committed together.
                    CaseLog c = new CaseLog();
                    c.QualificationStatus = status;
                    c.Message = message;
                    c.UserId = userId;
                    c.CaseId = caseId;
                    _context.CaseLogs.Add(c);

                    await _context.SaveChangesAsync();
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Case qualified successfully.",
                        Data = getCase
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
        /// Inserts a Passenger row linked to the given case's Id, with the passenger's file and
        /// cover letter paths, and saves it right away.
        /// </summary>
        public async Task<ResponseType> AddPassenger(GarsaLia.Models.Case caseObj, string filePath, string Name, string coverLetterPath)
        {
            try
            {
                Passenger passenger = new Passenger()
                {
                    CaseId = caseObj.Id,
                    Name = Name,
                    FilePath = filePath,
                    CoverLetter = coverLetterPath
                };
                _context.Passengers.Add(passenger);
                await _context.SaveChangesAsync();
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Passenger added successfully."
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
        /// Finalizes one case from a list of typed ids. The entry with type "case" names the case,
        /// "covertemplate" names the cover template, and every "marketinglibrary" entry names a
        /// marketing library to attach.
        /// </summary>
        public async Task<ResponseType> FinalizeCase(List<FinalizeCaseDto2> tlist)
        {
            try
            {
                // Type strings are compared exactly and are case-sensitive. A list without a
                // "case" entry, or a case id that is not found, throws on the next access and
                // returns 500.
                var GetCaseId = tlist.Where(x => x.type == "case").FirstOrDefault().Id;
                var getCase = await _context.Cases.Where(x => x.Id == GetCaseId).FirstOrDefaultAsync();
                getCase.FinalizedDate = DateTime.UtcNow;
                getCase.Status = CaseStatuses.Finalized;
                getCase.UpdatedAt = DateTime.UtcNow;
                getCase.CoverTemplateId = tlist.Where(x => x.type == "covertemplate").FirstOrDefault().Id;
                var lstMarkIds = tlist.Where(x => x.type == "marketinglibrary").Select(x => x.Id).ToList();
                // The marketing ids are also stored as one semicolon-separated string, such as
                // "id1;id2" for two entries, with no trailing separator.
                getCase.MarketingLibrariesIds = string.Join(";", lstMarkIds.Select(guid => guid.ToString()));
                _context.Cases.Update(getCase);
                // One CaseMarketing link row is added per marketing id. A repeated id in the list
                // produces a repeated row.
                foreach (Guid guid in lstMarkIds)
                {
                    CaseMarketing c = new CaseMarketing();
                    c.MarketingLibraryId = guid;
                    c.CaseId = getCase.Id;
                    _context.CaseMarketings.Add(c);
                }

                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Case finalized successfully.",
                    Data = getCase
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
        /// Bulk variant that applies the same finalization to a case entity supplied by the caller,
        /// also storing the generated cover template path and marking the case downloadable. Any
        /// exception is swallowed and reported only as false.
        /// </summary>
        public async Task<bool> FinalizeCase(List<FinalizeBulkDto2> flist, GarsaLia.Models.Case getCase, string coverTemplatePath)
        {
            try
            {
                getCase.FinalizedDate = DateTime.UtcNow;
                getCase.Status = CaseStatuses.Finalized;
                getCase.UpdatedAt = DateTime.UtcNow;
                getCase.CoverTemplateId = flist.Where(x => x.type == "covertemplate").FirstOrDefault().Id;
                getCase.CoverTempaltePath =coverTemplatePath;
                getCase.IsDownloadable =true;
                var lstMarkIds = flist.Where(x => x.type == "marketinglibrary").Select(x => x.Id).ToList();
                getCase.MarketingLibrariesIds = string.Join(";", lstMarkIds.Select(guid => guid.ToString()));
                foreach (Guid guid in lstMarkIds)
                {
                    CaseMarketing c = new CaseMarketing();
                    c.MarketingLibraryId = guid;
                    c.CaseId = getCase.Id;
                    _context.CaseMarketings.Add(c);
                }

                // No Update call is made, so the case changes reach the database only if getCase
                // is tracked by this context, as an entity returned by GetCaseAsync is.
                await _context.SaveChangesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the case with its Report loaded, or null when it does not exist. Exceptions are
        /// not caught here.
        /// </summary>
        public async Task<GarsaLia.Models.Case> GetCaseAsync(Guid caseId)
        {
            return await _context.Cases.Include(x => x.Report).Where(x => x.Id == caseId).FirstOrDefaultAsync();
        }

        /// <summary>
        /// FindAsync returns null when no cover template has this id.
        /// </summary>
        public async Task<CoverTemplate> GetCovertemplateAsync(Guid coverTemplateId)
        {
            return await _context.CoverTempates.FindAsync(coverTemplateId);
        }

        /// <summary>
        /// FindAsync returns null when no marketing library has this id.
        /// </summary>
        public async Task<MarketingLibrary> GetMarketingLibraryAsync(Guid marketingLibraryId)
        {
            return await _context.MarketingLibraries.FindAsync(marketingLibraryId);
        }

        /// <summary>
        /// Returns the placeholder coordinates of a cover template. An empty result is treated as a
        /// template setup problem and returns 409 rather than 404.
        /// </summary>
        public async Task<ResponseType> GetCoordinatesForCoverTemplate(Guid coverTemplateId)
        {
            try
            {
                var coordinates = await _context.Coordinates.Include(x => x.PlaceHolder).Where(x => x.CoverTemplateId == coverTemplateId).ToListAsync();
                if (coordinates.Count() > 0)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = coordinates
                    };
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status409Conflict,
                    Title = "Please ensure that you have accurate coordinates within your template."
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
        /// Merges the posted properties into the case's ExtractedData JSON and mirrors two of them
        /// into indexed columns.
        /// </summary>
        public async Task<ResponseType> UpdateCaseDetails(Guid caseId, JObject caseData)
        {
            try
            {
                var getCase = await _context.Cases.FindAsync(caseId);
                if (getCase != null)
                {
                    JObject finalData = JObject.Parse(getCase.ExtractedData);
                    foreach (var prop in caseData.Properties())
                    {
                        // Posted keys replace existing ones or are added, and keys that are not
                        // posted are kept. For example, {"a":1,"b":2} merged with {"b":5} becomes
                        // {"a":1,"b":5}.
                        finalData[prop.Name] = prop.Value;

                        // A key named "name" in any letter case also updates ClientName, and "case
                        // no" updates CaseNo, so the list views stay in step with the JSON.
                        if (prop.Name.ToLower() == "name")
                        {
                            getCase.ClientName = prop.Value.ToString();
                        }
                        if (prop.Name.ToLower() == "case no")
                        {
                            getCase.CaseNo = prop.Value.ToString();
                        }
                    }


                    getCase.ExtractedData = finalData.ToString();
                    _context.Cases.Update(getCase);
                    await _context.SaveChangesAsync();
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Case updated successfully.",
                        Data = getCase
                    };
                }
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Title = "Case not found."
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
        /// Returns the non-finalized cases of a report, with their Report loaded, filtered by
        /// qualification. type is matched case-insensitively against "all", "qualified",
        /// "unqualified" and "standby". Any other value returns an empty list, and a null type
        /// throws because there is no try block.
        /// </summary>
        public async Task<List<GarsaLia.Models.Case>> GetCasePathsAsync(Guid reportId, string type)
        {
            List<GarsaLia.Models.Case> data = [];
            var query = _context.Cases.Include(x => x.Report).Where(c => c.ReportId == reportId && c.Status!=CaseStatuses.Finalized);
            if (type.ToLower() == "all")
            {
                data = await query.ToListAsync();
            }

            if (type.ToLower() == "qualified")
            {
                data = await query.Where(c => c.QualificationStatus == QualificationStatuses.Qualified).ToListAsync();
            }

            if (type.ToLower() == "unqualified")
            {
                data = await query.Where(c => c.QualificationStatus == QualificationStatuses.UnQualified).ToListAsync();
            }

            if (type.ToLower() == "standby")
            {
                data = await query.Where(c => c.QualificationStatus == QualificationStatuses.StandBy).ToListAsync();
            }

            return data;
        }

        /// <summary>
        /// Returns a report with the coordinates of its police template, the storage value for its
        /// file, and the page ranges already taken by its cases.
        /// </summary>
        public async Task<ResponseType>ViewReportForNewCaseById(Guid reportId)
        {
            try
            {
                // The Select projection decides which columns and related rows are read. Each
                // coordinate's placeholder is flattened into a small DTO.
                var report = await _context.Reports.Where(r => r.Id == reportId)
                    .Include(r => r.PoliceTemplate)
                    .ThenInclude(p=> p.Coordinates)
                    .ThenInclude(c=> c.PlaceHolder)
                    .Select(r => new ViewReportForNewCaseByIdDto
                    {
                        Id = r.Id,
                        Name = r.Name,
                        FilePath = r.FilePath,
                        Coordinates = r.PoliceTemplate.Coordinates.Select(c => new ViewReportCoordinateDto
                        {
                            Id = c.Id,
                            X1 = c.X1,
                            Y1 = c.Y1,
                            X2 = c.X2,
                            Y2 = c.Y2,
                            CanvasWidth = c.CanvasWidth,
                            CanvasHeight = c.CanvasHeight,
                            BoxWidth = c.BoxWidth,
                            BoxHeight = c.BoxHeight,
                            PageNo = c.PageNo,
                            CreatedAt = c.CreatedAt,
                            UpdatedAt = c.UpdatedAt,
                            PlaceHolderId = c.PlaceHolderId,
                            PlaceHolder = new ViewReportPlaceHolderDto
                            {
                                Id = c.PlaceHolder.Id,
                                Name = c.PlaceHolder.Name,
                                IsDefault = c.PlaceHolder != null ? c.PlaceHolder.IsDefault : false
                            },
                            PoliceTemplateId = c.PoliceTemplateId,
                            CoverTemplateId = c.CoverTemplateId 
                        }).ToList()
                    }).FirstOrDefaultAsync();

                if (report == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No report found against the provided slug!"
                    };
                }


                // The stored report file path is replaced by the value returned from object
                // storage.
                report.FilePath = await _objectStorageService.GetObject(report.FilePath, 30);
                
                // Pages lists the Pages value of every case of the report, in the order returned
                // and including nulls. A report with no cases gets an empty list.
                var cases = await _context.Cases.Where(c => c.ReportId == report.Id).ToListAsync();
                List<string> cPages = new List<string>();
                if(cases.Count > 0)
                {
                    cPages = cases.Select(c => c.Pages).ToList();
                }

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Data = new
                    {
                        Report = report,
                        Pages = cPages
                    }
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
    }
}
