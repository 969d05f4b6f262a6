/*
 * Declares one call, GetAllCaseTypes, whose answer comes wrapped in ResponseType.
 */
using DataLayer.Utils;

namespace DataLayer.Repository.CaseTypes
{
    public interface ICaseTypeRepo
    {
        Task<ResponseType> GetAllCaseTypes();
    }
}
