using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.FinalizedDocumentsRepo
{
    public interface IFinalizedDocumentsRepo
    {
        Task<ResponseType> GetAllFinalizedDocuments(Guid userId, int pageNo, int pageSize, string? fileName, DateTime? finalizedDate, string? templateName);

        /// <summary>
        /// A null type reads the case's finalized document, any other the passenger's file (caseId
        /// is then a passenger id); returns "false" when there is no file.
        /// </summary>
        Task<string> GetFinalizedDocumentLinkById(Guid caseId, string? type);

        Task<Report?> GetReportAsync(Guid reportId);

        Task UpdateReportAsync(Report? report);

        Task<ResponseType> GetAllFinalizedIndividualDocuments(Guid userId, int pageNo, int pageSize, string fileName);

        /// <summary>
        /// type: "coverletter", "marketinglibrary", "case", or anything else for the finalized
        /// documents.
        /// </summary>
        Task<List<string>> GetFinalizedCasesLinks(Guid reportId, string? type);
    }
}
