/*
 * Declares the work on uploaded files and the cases inside their reports: paged file lists,
 * viewing reports and cases, editing passengers, case type, qualification and case details, and
 * qualifying, verifying, converting and finalizing cases. Most calls answer with the ResponseType
 * envelope. The Get...Async lookups instead return Case, CoverTemplate or MarketingLibrary
 * entities, and GetCasePathsAsync returns a list of cases. FinalizeCase has two overloads: one
 * takes a list of FinalizeCaseDto2 and answers with ResponseType, and the other works on one given
 * case with FinalizeBulkDto2 items and a cover template path and reports success as a bool.
 */
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Utils;
using GarsaLia.Configurations;
using GarsaLia.Models;
using Newtonsoft.Json.Linq;

namespace DataLayer.Repository.FileRepo
{
    public interface IFileRepo
    {
        /// <summary>
        /// filterBy: 1 matches query against the file name, 2 against the town (template name).
        /// </summary>
        Task<ResponseType> GetAllFiles(Guid userId, int pageNo, int pageSize, string query = "", int filterBy = 0, string uploadedFrom = "", string uploadedTo = "");

        Task<ResponseType> UpdateQualification(Guid caseId, UpdateQualificationDto updateQualificationDto, Guid userId);

        Task<ResponseType> ViewReportById(Guid reportId, int pageNo, int pageSize);

        Task<ResponseType> ConvertCase(Guid caseId);

        Task<ResponseType> VerifyCase(Guid caseId, Guid userId);

        Task<ResponseType> ViewCaseById(Guid caseId);

        Task<ResponseType> UpdateCaseType(Guid caseId, UpdateCaseTypeDto updateCaseTypeDto);

        Task<ResponseType> AddNewPassenger(AddNewPassengerDto addNewPassengerDto);

        Task<ResponseType> UpdatePassenger(Guid caseId, UpdatePassengerDto updatePassengerDto);

        Task<DataLayer.Utils.ResponseType> RemovePassenger(Guid caseId, RemovePassengerDto removePassengerDto);

        Task<ResponseType> QualifyCase(Guid caseId, QualificationStatuses status, Guid userId, string message);

        Task<ResponseType> AddPassenger(GarsaLia.Models.Case caseObj, string filePath, string Name, string coverLetterPath);

        Task<ResponseType> FinalizeCase(List<FinalizeCaseDto2> tlist);

        /// <summary>
        /// Returns false instead of throwing when saving fails.
        /// </summary>
        Task<bool> FinalizeCase(List<FinalizeBulkDto2> flist, GarsaLia.Models.Case getCase, string coverTemplatePath);

        Task<GarsaLia.Models.Case> GetCaseAsync(Guid caseId);

        Task<CoverTemplate> GetCovertemplateAsync(Guid coverTemplateId);

        Task<MarketingLibrary> GetMarketingLibraryAsync(Guid marketingLibraryId);

        Task<ResponseType> GetCoordinatesForCoverTemplate(Guid coverTemplateId);

        /// <summary>
        /// caseData is untyped Newtonsoft JSON, so this signature fixes no shape for the case
        /// details.
        /// </summary>
        Task<ResponseType> UpdateCaseDetails(Guid caseId, JObject caseData);

        /// <summary>
        /// type: "all", "qualified", "unqualified" or "standby"; finalized cases are left out.
        /// </summary>
        Task<List<GarsaLia.Models.Case>> GetCasePathsAsync(Guid reportId, string type);

        Task<ResponseType> ViewReportForNewCaseById(Guid reportId);
    }
}
