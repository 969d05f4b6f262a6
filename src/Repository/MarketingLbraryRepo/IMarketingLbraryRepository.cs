using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Utils;

namespace DataLayer.Repository.MarketingLbraryRepo
{
    public interface IMarketingLbraryRepository
    {
        /// <summary>
        /// The file is named fileName and belongs to the user's agency.
        /// </summary>
        Task<ResponseType> UploadMarketingLibraryTemplate(CreateMarketingLibraryDto createMarketingLibraryDto, Guid userId, string fileName);

        Task<GarsaLia.Models.User> GetUserAsync(Guid userId);

        /// <summary>
        /// A soft delete: the file is only marked IsDeleted.
        /// </summary>
        Task<ResponseType> DeleteMarketingLibraryById(Guid marketingLibraryId);

        /// <summary>
        /// filterBy: 1 name, 2 creator's name (query ignored when 0). pageNo counts from 0.
        /// </summary>
        Task<ResponseType> GetAllMarketingLibrary(Guid userId, int pageNo, int pageSize, string query, int filterBy, string? fromCreate, string? toCreate);

        /// <summary>
        /// Every file of the agency, unpaged.
        /// </summary>
        Task<ResponseType> GetAllMarketingLibrary(Guid userId);

        Task<ResponseType> GetMarketingLibraryById(Guid marketingLibraryId);
    }
}
