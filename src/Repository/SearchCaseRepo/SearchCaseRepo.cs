/*
 * Returns one page of case rows for the account a user belongs to, filtered by optional search
 * criteria. The user is first resolved to their parent account if they have one. That account's
 * templates, reports and cases are then flattened into ViewAllSearchCasesDto rows as a single
 * query. Each non-empty filter narrows the query before it is counted, ordered and paged. Every
 * outcome is wrapped in a ResponseType carrying a 200, 404 or 500 status.
 */
using DataLayer.Dtos.SearchCaseDto;
using DataLayer.Utils;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.SearchCaseRepo;

public class SearchCaseRepo : ISearchCaseRepo
{
    private readonly PrmsDbContext _context;

    public SearchCaseRepo(PrmsDbContext context)
    {
        _context = context;
    }

    public async Task<ResponseType> GetAllCases(Guid userId, int pageNo, int pageSize,
                string clientName, string accidentDateFrom, string accidentDateTo, string qualificationStatus,
                string verificationStatus, string fileName, string caseNo)
    {
        try
        {
            var user = await _context.Users.FindAsync(userId);

            // A user with a ParentId is swapped for that parent, so child users see the parent
            // account's cases, not cases of their own.
            var currentUserId = user!.ParentId ?? user!.Id;
            
            // This only composes an IQueryable; nothing hits the database until Count and
            // ToListAsync below.
            var cases = _context.Users.Where(u => u.Id == currentUserId)
            .SelectMany(user => 
                user.policeTemplates.SelectMany(template => 
                    template.Reports.SelectMany(report => 
                        report.Cases.Select(caseEntity => new ViewAllSearchCasesDto
                        {
                            ReportId = report.Id,
                            FileName = report.Name,
                            CaseId = caseEntity.Id,
                            ClientName = caseEntity.ClientName,
                            CaseNo = caseEntity.CaseNo,
                            AccidentDate = report.ReportDate,
                            Pages = caseEntity.Pages,
                            Verification = caseEntity.VerificationStatus,
                            Qualification = caseEntity.QualificationStatus,
                            IsConverted = caseEntity.IsConverted
                        }))));

            if (!string.IsNullOrEmpty(fileName))
            {
                // Lower-casing both sides makes this a case-insensitive substring match; the
                // client name and case number filters follow the same pattern.
                cases = cases.Where(x => x.FileName.ToLower().Contains(fileName.ToLower()));
            }

            if (!string.IsNullOrEmpty(clientName))
            {
                cases = cases.Where(x => x.ClientName.ToLower().Contains(clientName.ToLower()));
            }
            if (!string.IsNullOrEmpty(caseNo))
            {
                cases = cases.Where(x => x.CaseNo.ToLower().Contains(caseNo.ToLower()));
            }

            // Date filtering applies only when both bounds are given and both parse. A single
            // bound, or an unparseable one, disables it entirely. The bounds are inclusive and
            // compared against the date part only.
            if (!string.IsNullOrEmpty(accidentDateFrom) && !string.IsNullOrEmpty(accidentDateTo) &&
                DateTime.TryParse(accidentDateFrom, out DateTime fromDate) &&
                DateTime.TryParse(accidentDateTo, out DateTime toDate))
            {
                cases = cases.Where(x =>
                    x.AccidentDate.Date >= fromDate && x.AccidentDate.Date <= toDate);
            }

            if (!string.IsNullOrEmpty(qualificationStatus))
            {
                // Enum parsing ignores case. Text that names no QualificationStatuses member
                // leaves qStatus null, so only rows whose Qualification equals null remain.
                QualificationStatuses? qStatus = Enum.TryParse(qualificationStatus, true, out QualificationStatuses parsedQualification) ? parsedQualification : null;
                cases = cases.Where(x => qualificationStatus != null && x.Qualification == qStatus);
            }

            if (!string.IsNullOrEmpty(verificationStatus))
            {
                CaseVerificationStatuses? VStatus = Enum.TryParse(verificationStatus, true, out CaseVerificationStatuses parsedVerification) ? parsedVerification : null;
                cases = cases.Where(x => verificationStatus != null && x.Verification == VStatus);
            }

            // pageNo is zero-based. For example, pageNo 2 with pageSize 10 gives startIndex 20.
            // With 35 matches, hasNext is 35 > 30, which is true, and totalPages is the ceiling of
            // 3.5, which is 4.
            var startIndex = pageNo * pageSize;
            var totalRecords = cases.Count();
            var hasNext = totalRecords > startIndex + pageSize;
            var hasPrevious = pageNo > 0;
            var totalCount = totalRecords;
            var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);
            // The CaseId tiebreaker gives rows with equal dates a fixed order, so Skip and Take
            // page consistently across calls.
            var result = await cases.OrderByDescending(x => x.AccidentDate).ThenBy(x => x.CaseId).Skip(startIndex).Take(pageSize).ToListAsync();

            // An empty page, including one requested past the last page, is reported as 404 rather
            // than an empty 200.
            if (result.Count > 0)
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Data found.",
                    Data = new { hasNext, hasPrevious, pageNo, totalCount, totalPages, result = result.OrderByDescending(x => x.AccidentDate) }
                };
            }
            return new ResponseType() { StatusCode = StatusCodes.Status404NotFound, Title = "Data not found." };
        }
        catch (System.Exception ex)
        {
            // Any exception, including the one from a userId that matches no user, becomes a 500
            // whose Title is the exception message.
            return new ResponseType() { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
        }
    }
}
