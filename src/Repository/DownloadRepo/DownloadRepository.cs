/*
 * Looks up cases, cover templates and their coordinates through the shared EF Core context, and
 * fetches stored files through the object storage service. Methods that return ResponseType turn
 * the outcome into an HTTP status: 404 when the requested row is missing, 200 with the data, or
 * 500 carrying the exception message. The plain Get methods return the entity or null and leave
 * handling to the caller.
 */
using DataLayer.Utils;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using DataLayer.Utils.TokenClaims;
using AutoMapper;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Http;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Dtos.DownloadDtos;

namespace DataLayer.Repository.DownloadRepo
{
    public class DownloadRepository: IDownloadRepository
    {
        private readonly PrmsDbContext _dbContext;
        private readonly IJwtToken _jwtToken;
        private readonly IObjectStorageService _objectStorageService;

        public DownloadRepository(PrmsDbContext dbContext, IJwtToken jwtToken, IObjectStorageService objectStorageService)
        {
            _dbContext = dbContext;
            _jwtToken = jwtToken;
            _objectStorageService = objectStorageService;
        }

        /// <summary>
        /// Finds the case by id; when it exists, the response data is whatever the storage service
        /// returns for the case's FilePath with the argument 30. A failure in the query or the
        /// storage call becomes a 500 response rather than an exception.
        /// </summary>
        public async Task<ResponseType> DownloadPoliceReport(DownloadPoliceReportDto downloadPoliceReportDto)
        {
            try
            {
                //step 1: check if provided caseId exists in db
                Case getCase = await _dbContext.Cases.Where(c => c.Id == downloadPoliceReportDto.CaseId).FirstOrDefaultAsync();
                if(getCase == null)
                {
                    return new ResponseType() { StatusCode = StatusCodes.Status404NotFound, Title = "No such case found with the provided id." };
                }

                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Police report downloaded successfully.",
                    Data = await _objectStorageService.GetObject(getCase.FilePath, 30),
                };
            }catch (Exception ex)
            {
                return new ResponseType() { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }

        /// <summary>
        /// FindAsync checks entities the context already tracks before querying, and yields null
        /// when no row matches.
        /// </summary>
        public async Task<CoverTemplate> GetCovertemplateAsync(Guid coverTemplateId)
        {
            return await _dbContext.CoverTempates.FindAsync(coverTemplateId);
        }

        public async Task<Case> GetCaseAsync(Guid caseId)
        {
            return await _dbContext.Cases.FindAsync(caseId);
        }

        public async Task<ResponseType> GetCoordinatesForCoverTemplate(Guid coverTemplateId)
        {
            //step 1: get coordinate assigned to coverTemplateId
            try
            {
                // Include loads each coordinate's PlaceHolder in the same query, so callers can
                // read it without another database trip.
                List<Coordinate> getCoords = await _dbContext.Coordinates.Where(x => x.CoverTemplateId == coverTemplateId).Include(x=> x.PlaceHolder).ToListAsync();

                // An empty list is reported as 404, not as a 200 with no items.
                if (getCoords.Count() > 0)
                    return new ResponseType() { StatusCode = StatusCodes.Status200OK, Title = "Data found.", Data = getCoords };

                return new ResponseType() { StatusCode = StatusCodes.Status404NotFound, Title = "Coordinates not found." };
            }
            catch (Exception e)
            {
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Title = e.Message };
            }

        }

        /// <summary>
        /// Stamps local time and clears IsCoverTemplateUpdated before saving. Update marks the
        /// whole entity modified, so every column is written. This method has no try/catch, so save
        /// errors reach the caller.
        /// </summary>
        public async Task UpdateCaseAsync(Case getCase)
        {
            getCase.UpdatedAt = DateTime.Now;
            getCase.IsCoverTemplateUpdated = false;
            _dbContext.Cases.Update(getCase);
            await _dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Mirrors DownloadPoliceReport, but reads FilePath from the cover template instead of a
        /// case.
        /// </summary>
        public async Task<ResponseType> DownloadCoverLetter(DownloadCoverLetterDto downloadCoverLetterDto)
        {
            try
            {
                //step 1: fetch cover template
                CoverTemplate getCoverTemplate = await _dbContext.CoverTempates.Where(c => c.Id == downloadCoverLetterDto.CoverTemplateId).FirstOrDefaultAsync();
                if (getCoverTemplate == null)
                {
                    return new ResponseType() { StatusCode = StatusCodes.Status404NotFound, Title = "No cover template found against the provided id." };
                }

                return new ResponseType() { StatusCode = StatusCodes.Status200OK, Title = "Cover letter downloaded successfully.", Data = await _objectStorageService.GetObject(getCoverTemplate.FilePath, 30) };
            }
            catch (Exception ex)
            {
                return new ResponseType() { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }
    }
}
