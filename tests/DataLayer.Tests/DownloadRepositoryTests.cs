/*
 * Checks the download repository end to end. It uploads a police report whose single case is Ann,
 * plus two cover templates: one with a "Name" placeholder and one with none. It then expects
 * signed links for the case file and cover letter, placeholder coordinates for the first template,
 * a raw stored path for the second, and 404 for unknown ids. Finally it reads Ann's case, changes
 * it and saves it through the same repository.
 */
using DataLayer.Dtos.DownloadDtos;
using DataLayer.Repository.DownloadRepo;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class DownloadRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public DownloadRepositoryTests(TestHost host) => _host = host;

        [Fact]
        public async Task Reports_and_cover_letters_are_downloaded_through_signed_links_and_a_case_saved_back()
        {
            var org = await _host.Organisation("download@prms.test");
            // The "Ann:1-2" argument yields one case, and the case file key asserted below,
            // "cases/Crash-Ann.pdf", joins the report name "Crash" with the client name "Ann".
            var report = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Springfield"), "Crash", new DateTime(2024, 9, 1), "Ann:1-2");
            var ann = (await Files.Cases(_host, report))[0].Id;
            var cover = await Files.CoverTemplate(_host, org, "Letter.pdf", "Name");
            // This template has no placeholders, so asking for its coordinates must give 404.
            var bare = await Files.CoverTemplate(_host, org, "Plain.pdf");
            var download = _host.Get<IDownloadRepository>();

            var police = await download.DownloadPoliceReport(new DownloadPoliceReportDto { CaseId = ann });
            var letter = await download.DownloadCoverLetter(new DownloadCoverLetterDto { CoverTemplateId = cover });

            Assert.Equal((200, "Police report downloaded successfully."), Files.StatusAndTitle(police));
            TemplateFiles.AssertSigned((string)police.Data!, "cases/Crash-Ann.pdf");
            Assert.Equal((200, "Cover letter downloaded successfully."), Files.StatusAndTitle(letter));
            TemplateFiles.AssertSigned((string)letter.Data!, "covers/Letter.pdf");
            Assert.Equal(404, (await download.DownloadPoliceReport(new DownloadPoliceReportDto { CaseId = Guid.NewGuid() })).StatusCode);
            Assert.Equal(404, (await download.DownloadCoverLetter(new DownloadCoverLetterDto { CoverTemplateId = Guid.NewGuid() })).StatusCode);

            var coords = await download.GetCoordinatesForCoverTemplate(cover);
            Assert.Equal((200, "Data found.", "Name"), (coords.StatusCode, coords.Title, ((List<Coordinate>)coords.Data!).Single().PlaceHolder!.Name));
            Assert.Equal((404, "Coordinates not found."), Files.StatusAndTitle(await download.GetCoordinatesForCoverTemplate(bare)));
            // Unlike the download calls, which return signed links, this returns the stored key as
            // it is.
            Assert.Equal("covers/Plain.pdf", (await download.GetCovertemplateAsync(bare)).FilePath);

            var c = await download.GetCaseAsync(ann);
            c.IsCoverTemplateUpdated = true;
            c.CoverTempaltePath = "letters/Ann.pdf";
            await download.UpdateCaseAsync(c);

            // AsNoTracking reads the row fresh from the database rather than the entity instance
            // that was just saved.
            var stored = await _host.Db().Cases.AsNoTracking().SingleAsync(x => x.Id == ann);
            Assert.Equal(("letters/Ann.pdf", false, "Ann"), (stored.CoverTempaltePath, stored.IsCoverTemplateUpdated, stored.ClientName));
            // UpdatedAt is compared with local DateTime.Now, so the repository is expected to
            // stamp local time.
            Assert.InRange(stored.UpdatedAt, DateTime.Now.AddMinutes(-1), DateTime.Now);
        }
    }
}
