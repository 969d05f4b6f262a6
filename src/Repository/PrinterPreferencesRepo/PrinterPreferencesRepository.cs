/*
 * Stores and reads printer preferences for the current user, whose id comes from the JWT through
 * IJwtToken. CreateOrUpdatePreference looks up the first record for that user and either
 * overwrites its three printer/tray pairs or inserts a new record. GetPreference reads the same
 * record. Both return a ResponseType carrying an HTTP status code, a title and the entity as Data.
 */
using DataLayer.Dtos.PrinterPreferencesDtos;
using DataLayer.Models;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DataLayer.Repository.PrinterPreferencesRepo
{
    public class PrinterPreferencesRepository : IPrinterPreferencesRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IJwtToken _jwtToken;
        public PrinterPreferencesRepository(PrmsDbContext context,IJwtToken jwtToken)
        {
            this._context = context;
            this._jwtToken =jwtToken;
        }

        public async Task<ResponseType> CreateOrUpdatePreference(CreatePrinterPreferencesDto dto)
        {
            try
            {
                // The token's user id is the only key, so each caller can read and change only
                // records tied to their own id.
                var userid = _jwtToken.ExtractUserId();
                var existingPreference = await _context.PrinterPreferences
           .Where(x => x.UserId == userid)
           .FirstOrDefaultAsync();

                // A found record takes the update path and returns early, so the insert below runs
                // only for users with no record yet.
                if (existingPreference != null)
                {
                    existingPreference.Preference1Printer = dto.Preference1Printer;
                    existingPreference.Preference1Tray = dto.Preference1Tray;
                    existingPreference.Preference2Printer = dto.Preference2Printer;
                    existingPreference.Preference2Tray = dto.Preference2Tray;
                    existingPreference.Preference3Printer = dto.Preference3Printer;
                    existingPreference.Preference3Tray = dto.Preference3Tray;
                    // UpdatedAt is stamped only here; the insert path leaves it unset.
                    existingPreference.UpdatedAt = DateTime.UtcNow;

                    // Update marks the whole entity as modified, so SaveChangesAsync writes every
                    // column, not just the changed ones.
                    _context.PrinterPreferences.Update(existingPreference);
                    await _context.SaveChangesAsync();
                    return new ResponseType() { StatusCode = StatusCodes.Status200OK, Title = "Printer_preference updated successfully.", Data = existingPreference };
                }

                // The new record's owner is read from the token again, from the same source as the
                // lookup above.
                var userId = _jwtToken.ExtractUserId();
                var newPreferences = new PrinterPreferences
                {
                    UserId = userId,
                    Preference1Printer = dto.Preference1Printer,
                    Preference1Tray = dto.Preference1Tray,
                    Preference2Printer = dto.Preference2Printer,
                    Preference2Tray = dto.Preference2Tray,
                    Preference3Printer = dto.Preference3Printer,
                    Preference3Tray = dto.Preference3Tray
                };
                _context.PrinterPreferences.Add(newPreferences);
                await _context.SaveChangesAsync();
                return new ResponseType() { StatusCode = StatusCodes.Status200OK, Title = "Printer_preference created successfully.", Data = newPreferences };
            }
            catch (Exception ex)
            {
                // Any failure, database errors included, becomes a 500 response with the exception
                // message as the title and no Data.
                return new ResponseType() { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }
        public async Task<ResponseType> GetPreference()
        {
            try
            {
                var userId = _jwtToken?.ExtractUserId();
                var printPreference = await _context.PrinterPreferences
               .Where(x => x.UserId == userId)
               .FirstOrDefaultAsync();

                // A missing record gives a 404 response rather than an empty 200.
                if (printPreference == null)
                {
                    return new ResponseType() { StatusCode = StatusCodes.Status404NotFound, Title = "No printer_preference found with provided id." };
                }
                return new ResponseType() { StatusCode = StatusCodes.Status200OK, Title = "Printer_preference fetched successfully.", Data = printPreference };
            }
            catch (Exception)
            {
                // Unlike CreateOrUpdatePreference, failures here propagate to the caller with the
                // original stack trace.
                throw;
            }
        }
    }
}
