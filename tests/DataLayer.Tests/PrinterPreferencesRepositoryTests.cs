/*
 * Checks that printer preferences belong to the signed-in user rather than to an id passed in. The
 * first save creates that user's single row, a later save replaces it, and a read returns it. The
 * update replaces every field, so any preference the second dto leaves out is stored as null.
 */
using DataLayer.Dtos.PrinterPreferencesDtos;
using DataLayer.Models;
using DataLayer.Repository.PrinterPreferencesRepo;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class PrinterPreferencesRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public PrinterPreferencesRepositoryTests(TestHost host) => _host = host;

        [Fact]
        public async Task The_callers_row_is_created_then_updated_and_read_back()
        {
            var org = await _host.Organisation("printer@prms.test");
            // The repository takes the user from the signed-in identity, so this must run before
            // any repository call.
            _host.SignIn(org);
            var repo = _host.Get<IPrinterPreferencesRepository>();

            var missing = await repo.GetPreference();
            Assert.Equal((404, "No printer_preference found with provided id."), (missing.StatusCode, missing.Title));

            var created = await repo.CreateOrUpdatePreference(new CreatePrinterPreferencesDto { Preference1Printer = "HP-1", Preference1Tray = "Tray 1", Preference2Printer = "HP-2" });
            Assert.Equal((200, "Printer_preference created successfully.", org.Id), (created.StatusCode, created.Title, ((PrinterPreferences)created.Data!).UserId));

            var updated = await _host.Get<IPrinterPreferencesRepository>().CreateOrUpdatePreference(new CreatePrinterPreferencesDto { Preference1Printer = "Canon", Preference3Tray = "Manual" });
            Assert.Equal((200, "Printer_preference updated successfully."), (updated.StatusCode, updated.Title));
            // SingleAsync over the whole table relies on this being the only printer preference
            // row in the host's database, which also shows the update did not add a second row.
            var row = await _host.Db().PrinterPreferences.AsNoTracking().SingleAsync();
            // Preference1Tray and Preference2Printer were set on create but are absent from the
            // update dto, so they are now null.
            Assert.Equal((org.Id, "Canon", null, null, "Manual"), (row.UserId, row.Preference1Printer, row.Preference1Tray, row.Preference2Printer, row.Preference3Tray));

            var got = await _host.Get<IPrinterPreferencesRepository>().GetPreference();
            Assert.Equal((200, "Printer_preference fetched successfully.", "Canon", "Manual"), (got.StatusCode, got.Title, ((PrinterPreferences)got.Data!).Preference1Printer, ((PrinterPreferences)got.Data!).Preference3Tray));
        }
    }
}
