using DataLayer.Dtos.PrinterPreferencesDtos;
using DataLayer.Utils;

namespace DataLayer.Repository.PrinterPreferencesRepo
{
    /// <summary>
    /// Both calls act for the user whose id is in the current token.
    /// </summary>
    public interface IPrinterPreferencesRepository
    {
        Task<ResponseType> CreateOrUpdatePreference(CreatePrinterPreferencesDto dto);

        Task<ResponseType> GetPreference();
    }
}
