/*
 * Declares the police report and cover letter downloads, which answer with ResponseType, and
 * alongside them plain lookups and a save that hand back or take Case and CoverTemplate entities
 * directly.
 */
using DataLayer.Dtos.DownloadDtos;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.DownloadRepo
{
    public interface IDownloadRepository
    {
        Task<ResponseType> DownloadPoliceReport(DownloadPoliceReportDto downloadPoliceReportDto);

        Task<CoverTemplate> GetCovertemplateAsync(Guid coverTemplateId);

        Task<Case> GetCaseAsync(Guid caseId);

        Task<ResponseType> GetCoordinatesForCoverTemplate(Guid coverTemplateId);

        Task UpdateCaseAsync(Case getCase);

        Task<ResponseType> DownloadCoverLetter(DownloadCoverLetterDto downloadCoverLetterDto);
    }
}
