using DataLayer.Utils;

namespace DataLayer.Repository.SearchCaseRepo
{
    public interface ISearchCaseRepo
    {
        /// <summary>
        /// Empty filters are skipped; pageNo is zero-based.
        /// </summary>
        Task<ResponseType> GetAllCases(Guid userId, int pageNo, int pageSize,
                string clientName, string accidentDateFrom, string accidentDateTo, string qualificationStatus,
                string verificationStatus, string fileName, string caseNo);
    }
}
