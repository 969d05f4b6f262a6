using DataLayer.Utils;

namespace DataLayer.Repository.AdminRepo.AdminPaymentsRepo
{
    public interface IAdminPaymentsRepository
    {
        /// <summary>
        /// pageNo is zero-based; a null filter is ignored.
        /// </summary>
        Task<ResponseType> ViewAllPayments(int pageNo, int pageSize, string name, string email, string package, DateTime? startDate, DateTime? endDate);
    }
}
