using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Utils;

namespace DataLayer.Repository.AdminRepo.AdminMembershipRepo
{
    public interface IAdminMembershipRepository
    {
        Task<ResponseType> ViewAllPackages();

        /// <summary>
        /// Sets the price of each listed package; nothing is saved when one id is unknown.
        /// </summary>
        Task<ResponseType> Updatepackage(List<UpdatePackageMemeberShipDto> updatePackageMemeberShipDto);
    }
}
