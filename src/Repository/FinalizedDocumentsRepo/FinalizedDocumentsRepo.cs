/*
 * Serves finalized reports, cases and passenger files for an account by querying the EF Core
 * context and asking an object storage service for file strings. The two listing methods first map
 * the caller to the owning account (the parent when ParentId is set), then build a projected
 * query, apply optional filters, count it and fetch one zero-based page. They wrap the outcome in
 * a ResponseType carrying 200, 404 or 500. The link methods read stored paths and return what
 * GetObject gives for each path, always passing 30; GetReportAsync and UpdateReportAsync load and
 * save reports on the same context.
 */
using DataLayer.Dtos.FinalizedDocumentsDtos.ViewAllFinalizedDocumnetsDto;
using DataLayer.Dtos.FinalizedDocumentsDtos.ViewAllFinalizedIndividualDoumentsDtos;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;


namespace DataLayer.Repository.FinalizedDocumentsRepo
{
    public class FinalizedDocumentsRepo : IFinalizedDocumentsRepo
    {
        /// <summary>
        /// Shared by every method; UpdateReportAsync is the only one here that saves changes
        /// through it.
        /// </summary>
        private readonly PrmsDbContext _context;
        private readonly IObjectStorageService _objectStorageService;


        public FinalizedDocumentsRepo(PrmsDbContext context, IObjectStorageService objectStorageService)
        {
            _context = context;
            _objectStorageService = objectStorageService;
        }

        /// <summary>
        /// Lists only reports whose template belongs to the owning account and that have at least
        /// one finalized case; pageNo is zero-based and the three filters are optional and combine
        /// with AND.
        /// </summary>
        public async Task<ResponseType> GetAllFinalizedDocuments(Guid userId, int pageNo, int pageSize, string? fileName, DateTime? finalizedDate, string? templateName)
        {
            try
            {
                // FindAsync yields null for an unknown id, so the ParentId read below throws and
                // the catch turns it into a 500 carrying the exception message.
                var user = await _context.Users.FindAsync(userId);
                // A sub-user with a ParentId sees the parent's reports; an account without one
                // sees its own.
                var parentId = user.ParentId != null ? user.ParentId : user.Id;

                // FinalizedDate is the latest date among finalized cases, or DateTime.MinValue
                // when none has a date. TotalCases counts finalized cases plus their passengers:
                // two finalized cases with 3 and 0 passengers give 2 + 3 = 5.
                var query = _context.Reports
                    .Where(report => report.PoliceTemplate.User.Id == parentId && report.Cases.Any(c => c.Status == CaseStatuses.Finalized))
                    .Include(report => report.Cases)
                    .ThenInclude(c => c.Passengers)
                    .Select(report => new ViewAllFinalizedDocumentsDto
                    {
                        ReportId = report.Id,
                        FileName = report.Name,
                        Town = report.PoliceTemplate.Name,
                        IsDownloadable = report.IsDownloadable,
                        PoliceTemplateName = report.PoliceTemplate.Name,
                        FinalizedDate = report.Cases.Where(c => c.Status == CaseStatuses.Finalized).OrderByDescending(c => c.FinalizedDate).Select(c => c.FinalizedDate).FirstOrDefault() ?? DateTime.MinValue,
                        FinalizedCases = report.Cases.Where(c => c.Status == CaseStatuses.Finalized).Select(c => new ViewAllFinalizedCases
                        {
                            CaseId = c.Id,
                            ClientName = c.ClientName,
                            IsDownloadable = c.IsDownloadable,
                            Passengers = c.Passengers.Select(p => new ViewAllPassengers
                            {
                                Id = p.Id,
                                CaseId = p.Id,
                                Name = p.Name,
                                IsDownloadable = c.IsDownloadable
                            }).ToList()
                        }).ToList(),
                        TotalCases = report.Cases.Count(c => c.Status == CaseStatuses.Finalized) + report.Cases.Where(c => c.Status == CaseStatuses.Finalized).SelectMany(c => c.Passengers).Count()
                    });

                // Apply filters
                if (fileName != null)
                {
                    // The match is case-insensitive because both sides are lowered, so "rep"
                    // matches "Monthly Report".
                    query = query.Where(x => x.FileName.ToLower().Contains(fileName.ToLower()));
                }

                if (finalizedDate != null)
                {
                    var targetDate = finalizedDate.Value.Date;
                    // Only the calendar day is compared, so any time on the requested date
                    // matches.
                    query = query.Where(x => x.FinalizedDate.Date == targetDate);
                }

                if (templateName != null)
                {
                    query = query.Where(x => x.PoliceTemplateName.ToLower().Contains(templateName.ToLower()));
                }

                // Example: pageNo 2 and pageSize 10 skip 20 rows; with 25 matches hasNext is 25 >
                // 30, false, and totalPages is ceil(2.5) = 3.
                var pageStartIndex = pageNo * pageSize;
                // Counting runs as its own query after all filters and before the page is fetched.
                var totalCount = query.Count();
                var hasNext = totalCount > pageStartIndex + pageSize;
                var hasPrevious = pageNo > 0;
                var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

                // Sorting newest first comes before Skip/Take, so each page is a slice of that
                // ordering.
                var items = await query.OrderByDescending(x => x.FinalizedDate).Skip(pageStartIndex).Take(pageSize).ToListAsync();

                // An empty page, including a pageNo past the last page, is reported as 404 rather
                // than an empty 200.
                if (items.Count > 0)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = new
                        {
                            HasNext = hasNext,
                            HasPrevious = hasPrevious,
                            PageNo = pageNo,
                            totalCount = totalCount,
                            totalPages = totalPages,
                            viewAllDocuments = items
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
                // Any failure, from the lookup or the query, becomes a 500 whose title is the
                // exception message.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }

        /// <summary>
        /// With a null type the id is looked up as a case and its FinalizedDocumentPath is used;
        /// any non-null type looks the same id up as a passenger and uses FilePath. A missing
        /// record or an empty path returns the literal string "false".
        /// </summary>
        public async Task<string> GetFinalizedDocumentLinkById(Guid caseId, string? type)
        {
            if (type == null)
            {
                // A missing case and a null path both collapse to "" via ?. and ??, so one check
                // covers both.
                var file = (await _context.Cases.FindAsync(caseId))?.FinalizedDocumentPath ?? "";
                if (file == "")
                {
                    return "false";
                }
                else
                {
                    return await _objectStorageService.GetObject(file, 30);
                }
            }
            else
            {
                var passengerFile = (await _context.Passengers.FindAsync(caseId))?.FilePath ?? "";
                if (passengerFile == "")
                {
                    return "false";
                }
                else
                {
                    return await _objectStorageService.GetObject(passengerFile, 30);
                }
            }
        }

        /// <summary>
        /// Returns null when no report has the id.
        /// </summary>
        public async Task<Report?> GetReportAsync(Guid reportId)
        {
            return await _context.Reports.FindAsync(reportId);
        }

        /// <summary>
        /// Update marks the report as modified and the save happens at once, so the change is
        /// persisted before this returns.
        /// </summary>
        public async Task UpdateReportAsync(Report? report)
        {
            _context.Reports.Update(report);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Lists one row per finalized case instead of per report, scoped to the owning account the
        /// same way; fileName is matched against the case's ClientName.
        /// </summary>
        public async Task<ResponseType> GetAllFinalizedIndividualDocuments(Guid userId, int pageNo, int pageSize, string fileName)
        {
            try
            {
                // As in GetAllFinalizedDocuments, an unknown user id makes the next line throw and
                // ends in a 500.
                var user =await _context.Users.FindAsync(userId);
                var parentId = user.ParentId != null ? user.ParentId : user.Id;
                var query = _context.Cases.Where(c=>c.Report.PoliceTemplate.User.Id == parentId).Where(c=>c.Status== CaseStatuses.Finalized).Select(c => new ViewAllFinlizedIndividualCasesDto
                {
                    CaseId = c.Id,
                    FileName = c.ClientName,
                    Town = c.Report.PoliceTemplate.Name,
                    PoliceTemplateName = c.Report.PoliceTemplate.Name,
                    FinalizedDate = c.FinalizedDate.Value
                }).OrderByDescending(x=>x.FinalizedDate).AsQueryable();

                if (fileName != null)
                {
                    query = query.Where(x => x.FileName.ToLower().Contains(fileName.ToLower()));
                }
                // Same paging arithmetic as GetAllFinalizedDocuments: skip pageNo * pageSize rows,
                // and hasNext is true only when rows remain past this page.
                var PageStartIndex = (pageNo) * pageSize;
                var count = query.Count();
                var hasNext = count > PageStartIndex + pageSize;
                var hasPrevious = pageNo > 0;
                var totcount = count;
                var totalpages =  (int)Math.Ceiling((double)totcount / pageSize);
                var items = (await query.OrderByDescending(x => x.FinalizedDate).Skip(PageStartIndex).Take(pageSize).ToListAsync());
                // An empty page returns 404 here as well.
                if (items.Count > 0)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = new
                        {
                            hasNext = hasNext,
                            hasPrevious = hasPrevious,
                            pageNo = pageNo,
                            totalCount = totcount,
                            totalPages = totalpages,
                            viewAllDocuments = items
                        }
                    };
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                }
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
        /// type picks which files to return: "coverletter", "marketinglibrary", "case", or any
        /// other value, null included, for finalized documents plus passenger files. Passengers add
        /// entries, so callers get one entry for the case and more for its passengers.
        /// </summary>
        public async Task<List<string>> GetFinalizedCasesLinks(Guid reportId, string? type)
        {
            // Passengers are loaded eagerly because every branch loops over them.
            var query = _context.Cases.Include(c=>c.Passengers).Include(c=>c.CoverTemplate).Where(c => c.ReportId == reportId && c.Status== CaseStatuses.Finalized);

            List<string> links = new List<string>();


            // No OrderBy is applied, so cases come back in whatever order the database returns
            // them.
            var cases= await query.ToListAsync();
            foreach (var _case in cases)
            {
                if(type=="coverletter")
                {
                    // A case without a cover template path adds nothing, not even its passengers'
                    // cover letters.
                    if (_case.CoverTempaltePath!=null)
                    {
                        links.Add(await _objectStorageService.GetObject(_case.CoverTempaltePath,30));
                        foreach (var passenger in _case.Passengers)
                        {
                            links.Add(await _objectStorageService.GetObject(passenger.CoverLetter, 30));

                        }
                    }
                    continue;
                }
                else if(type=="marketinglibrary")
                {
                    if (!string.IsNullOrEmpty(_case.MarketingLibrariesIds))
                    {
                        // MarketingLibrariesIds holds GUIDs separated by ';'; Guid.Parse throws on
                        // any malformed or empty piece, and that exception reaches the caller
                        // since this method has no catch.
                        var marketingLibraryIds = _case.MarketingLibrariesIds.Split(';').Select(guidString =>
                       {
                           return Guid.Parse(guidString);
                       }).ToList();
                        var linkslist = new List<string>();
                        foreach (var marketingLibraryId in marketingLibraryIds)
                        {
                            // FindAsync returns null for an unknown id, and the FilePath read on
                            // the next line then throws.
                            var marketingLibrary = await _context.MarketingLibraries.FindAsync(marketingLibraryId);
                            var libraryLink = await _objectStorageService.GetObject(marketingLibrary.FilePath,30);
                            links.Add(libraryLink);
                            linkslist.Add(libraryLink);
                        }
                        // Every passenger repeats all of the case's library links: 2 libraries and
                        // 3 passengers give 2 + 6 = 8 entries.
                        foreach (var passenger in _case.Passengers)
                        {
                            if(linkslist.Any())
                            {
                                foreach (var link in linkslist)
                                {
                                    links.Add(link);
                                }
                            }
                        }
                    }

                    continue;
                    }
                else
                {
                    if (type == "case")
                    {
                        // One storage call is made here, and its result is reused for the case and
                        // for each passenger.
                        var caseLink = await _objectStorageService.GetObject(_case.FilePath, 30);
                        links.Add(caseLink);
                        foreach (var passenger in _case.Passengers)
                        {
                            links.Add(caseLink);
                        }
                        continue;
                    }
                    // In the default branch each finalized document and each passenger file gets
                    // its own storage call.
                    links.Add(await _objectStorageService.GetObject(_case.FinalizedDocumentPath, 30));
                    if (_case.Passengers.Count > 0)
                    {
                        foreach (var passenger in _case.Passengers)
                        {
                            links.Add(await _objectStorageService.GetObject(passenger.FilePath, 30));
                        }


                    }
                    continue;
                }  

            }

            // The list keeps case order, with each case's own entries followed by its passengers'
            // entries.
            return links;
        }
    }
}
