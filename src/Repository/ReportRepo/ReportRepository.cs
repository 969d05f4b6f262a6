/*
 * Stores, reads and removes police-report records and their extracted cases through one EF Core
 * PrmsDbContext given at construction. Each public method wraps its work in try/catch and reports
 * the outcome through a ResponseType status code instead of throwing; unexpected exceptions become
 * 500 responses with the exception message as Title. UploadReport stages a Report plus one Case
 * per case DTO and saves them in one SaveChangesAsync call. Avoid updates flag fields on an
 * existing report in place, while Cancel deletes the report together with its cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataLayer.Configurations;
using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace DataLayer.Repository.ReportRepo
{
    public class ReportRepository : IReportRepository
    {
        private readonly PrmsDbContext _context;

        public ReportRepository(PrmsDbContext context)
        {
            _context = context;
        }

        public async Task<ResponseType> UploadReport(UploadReportDto uploadReportDto, Guid userId)
        {
            try
            {
                // Casting to double before dividing keeps fractions: 524,288 bytes gives 0.5 MB,
                // where integer division would give 0.
                double fileSizeInMb = ((double)uploadReportDto.Report.Length / 1024) / 1024;

                var report = new Report
                {
                    Name = uploadReportDto.ReportName,
                    ReportDate = uploadReportDto.ReportDate,
                    FilePath = uploadReportDto.FilePath,
                    FileSize = fileSizeInMb,
                    TotalPages = uploadReportDto.TotalPages,
                    TotalCases = uploadReportDto.TotalCases,
                    ExtractedAutomatically = uploadReportDto.TotalCases,
                    ExtractedManually = 0,
                    PoliceTemplateId = uploadReportDto.PoliceTemplateId,

                };

                // Add only starts tracking; nothing reaches the database until SaveChangesAsync
                // below, so the report and its cases are written in the same call.
                _context.Reports.Add(report);


                // If uploadCaseDtos is null, reading Count throws, and the catch turns that into a
                // 500 response.
                if (uploadReportDto.uploadCaseDtos.Count > 0)
                {
                    foreach (var caseDto in uploadReportDto.uploadCaseDtos)
                    {
                        // Every case starts as automatically extracted and not processing, belongs
                        // to the calling user, and keeps its extracted data as a
                        // Newtonsoft-serialized JSON string.
                        var cs = new Case
                        {
                            ReportId = report.Id,
                            ClientName = caseDto.ClientName,
                            Pages = caseDto.Pages,
                            IsProcessing = false,
                            CaseName = caseDto.CaseName,
                            FilePath = caseDto.FilePath,
                            CaseNo = caseDto.CaseNo,
                            ExtractedData = JsonConvert.SerializeObject(caseDto.extracteddata),
                            CaseExtractionMethod = CaseExtractionMethod.Automatic,
                            CreatedBy = userId
                        };
                        _context.Cases.Add(cs);
                    }
                }
                await _context.SaveChangesAsync();

                // Data is an anonymous object holding the new report id plus the page count, case
                // count and date echoed from the request.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "File successfully uploaded.",
                    Data = new
                    {
                        reportid = report.Id,
                        TotalPages = uploadReportDto.TotalPages,
                        TotalCases = uploadReportDto.TotalCases,
                        Reportdate = uploadReportDto.ReportDate
                    }
                };
            }
            catch (Exception ex)
            {
                // Only the outer exception message is returned here, whereas Avoid and Cancel
                // prefer the inner one.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }

        public async Task<ResponseType> GetCoordinatesForTemplate(Guid templateId)
        {
            try
            {
                // Include loads each coordinate's PlaceHolder navigation so callers get
                // placeholder details without a second query.
                var coordinates = await _context.Coordinates
                                                .Include(x => x.PlaceHolder)
                                                .Where(x => x.PoliceTemplateId == templateId)
                                                .ToListAsync();
                // A template with no coordinates gets 409 Conflict rather than 404, with a message
                // asking the user to fix the template.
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

        public async Task<ResponseType> Avoid(AvoidReportDto dto, Guid userId)
        {
            var response = new ResponseType();
            try
            {
                // FindAsync looks up by primary key and can return an already tracked entity
                // without querying.
                var report = await _context.Reports.FindAsync(dto.ReportId);
                if (report == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Title = "Report not found.";
                    return response;
                }

                // The flag is copied from the request, so false clears avoidance, yet the message,
                // time and user are still overwritten and the success title is unchanged.
                report.IsAvoided = dto.IsAvoided;
                report.AvoidMessage = dto.Message;
                report.AvoidAt = DateTime.UtcNow;
                report.AvoidedById = userId;

                // Update marks the whole entity as modified, so every column is written, not just
                // the four set above.
                _context.Reports.Update(report);
                await _context.SaveChangesAsync();

                response.StatusCode = StatusCodes.Status200OK;
                response.Title = "Report Cancelled successfully.";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                // EF Core wraps database errors in DbUpdateException, so the inner message usually
                // holds the provider's real reason.
                response.Title = ex?.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> Cancel(Guid ReportId)
        {
            var response = new ResponseType();
            try
            {
                // Cases are eagerly loaded so they are present in the change tracker for the
                // removal below.
                var report = await _context.Reports.Include(x => x.Cases).Where(x => x.Id == ReportId).FirstOrDefaultAsync();
                if (report == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Title = "Report not found.";
                    return response;
                }

                // Removing the cases explicitly deletes them whatever cascade rules are
                // configured, and they go out with the report in the single save below.
                if (report.Cases.Any())
                {
                    _context.Cases.RemoveRange(report.Cases);
                }

                _context.Reports.Remove(report);
                await _context.SaveChangesAsync();

                response.StatusCode = StatusCodes.Status200OK;
                response.Title = "Report cancelled successfully.";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                // Same error mapping as Avoid: the inner exception message if present, otherwise
                // the outer one.
                response.Title = ex?.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
