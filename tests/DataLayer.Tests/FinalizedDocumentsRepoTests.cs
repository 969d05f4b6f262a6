/*
 * Covers the finalized-documents repository over two reports. In Rollover, Ann is finalized in
 * bulk with a passenger Pat and Bob is finalized singly, while Cy stays pending; in Skid, Dee is
 * finalized singly. Only Ann and Bob then get finalized document paths through the local Finalized
 * helper. The test checks the list grouped by report, the list of individual cases, single links,
 * link sets by type, and the report's downloadable flag.
 */
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Repository.DownloadRepo;
using DataLayer.Repository.FileRepo;
using DataLayer.Repository.FinalizedDocumentsRepo;
using DataLayer.Dtos.FinalizedDocumentsDtos.ViewAllFinalizedDocumnetsDto;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace DataLayer.Tests
{
    public class FinalizedDocumentsRepoTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public FinalizedDocumentsRepoTests(TestHost host) => _host = host;

        /// <summary>As the web layer does after making a finalized document: the case is read, given its path and saved.</summary>
        private async Task Finalized(Guid caseId, string path)
        {
            var download = _host.Get<IDownloadRepository>();
            var c = await download.GetCaseAsync(caseId);
            c.FinalizedDocumentPath = path;
            await download.UpdateCaseAsync(c);
        }

        [Fact]
        public async Task Finalized_reports_cases_and_their_links_are_listed_filtered_and_marked_downloadable()
        {
            var org = await _host.Organisation("finalized@prms.test");
            var rollover = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Springfield"), "Rollover", new DateTime(2024, 8, 1), "Ann:1-2", "Bob:3-4", "Cy:5-6");
            var skid = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Shelbyville"), "Skid", new DateTime(2024, 8, 3), "Dee:1-2");
            var cases = (await Files.Cases(_host, rollover)).Concat(await Files.Cases(_host, skid)).ToDictionary(c => c.ClientName!, c => c.Id);
            var cover = await Files.CoverTemplate(_host, org, "Letter.pdf");
            var (flyer, brochure) = (await Files.Marketing(_host, org, "Flyer.pdf"), await Files.Marketing(_host, org, "Brochure.pdf"));
            var files = _host.Get<IFileRepo>();
            var ann = await files.GetCaseAsync(cases["Ann"]);
            // Only the bulk overload stores a cover letter path ("letters/Ann.pdf"); Bob and Dee,
            // finalized singly below, have none.
            Assert.True(await files.FinalizeCase(new List<FinalizeBulkDto2> { new() { type = "covertemplate", Id = cover }, new() { type = "marketinglibrary", Id = flyer } }, ann, "letters/Ann.pdf"));
            await files.AddPassenger(ann, "final/Pat.pdf", "Pat", "letters/Pat.pdf");
            foreach (var (client, marketing) in new[] { ("Bob", brochure), ("Dee", flyer) })
                Assert.Equal(200, (await _host.Get<IFileRepo>().FinalizeCase(new List<FinalizeCaseDto2> { new() { type = "case", Id = cases[client] }, new() { type = "covertemplate", Id = cover }, new() { type = "marketinglibrary", Id = marketing } })).StatusCode);
            await Finalized(cases["Ann"], "final/Ann.pdf");
            await Finalized(cases["Bob"], "final/Bob.pdf");
            var pat = (await _host.Db().Passengers.AsNoTracking().SingleAsync()).Id;
            var repo = _host.Get<IFinalizedDocumentsRepo>();

            // Page size is 1 with no filters; only the two reports that hold finalized cases are
            // counted.
            var page = await repo.GetAllFinalizedDocuments(org.Id, 0, 1, null, null, null);

            Assert.Equal((200, "Data found.", "True False 0 2 2"), (page.StatusCode, page.Title, Files.Paging(page)));
            var second = await repo.GetAllFinalizedDocuments(org.Id, 1, 1, null, null, null);
            Assert.Equal("False True 1 2 2", Files.Paging(second));
            // The assertion sorts the names because it does not rely on the order of the two
            // reports.
            Assert.Equal(new[] { "Rollover", "Skid" }, new[] { page, second }.Select(d => (string)Files.Data(d)["viewAllDocuments"]![0]!["FileName"]!).Order());
            async Task<JToken> Documents(string? file, DateTime? date, string? template) => Files.Data(await repo.GetAllFinalizedDocuments(org.Id, 0, 10, file, date, template))["viewAllDocuments"]!;
            // "ROLL" matches regardless of case. The date filter matches today, not the 2024-08-01
            // accident date, and a date three days back gives 404 below.
            var report = (await Documents("ROLL", DateTime.UtcNow, null)).Single().ToObject<ViewAllFinalizedDocumentsDto>()!;
            // TotalCases still counts unfinalized Cy, while FinalizedCases lists only Ann, with
            // Pat, and Bob.
            Assert.Equal(("Rollover", "Springfield", 3, false), (report.FileName, report.Town, report.TotalCases, report.IsDownloadable));
            Assert.Equal(new[] { "Ann:Pat", "Bob:" }, report.FinalizedCases.Select(c => $"{c.ClientName}:{string.Join(",", c.Passengers.Select(p => p.Name))}").Order());
            Assert.Equal("Skid", (string)(await Documents(null, null, "shelby")).Single()["FileName"]!);
            Assert.Equal(404, (await repo.GetAllFinalizedDocuments(org.Id, 0, 10, null, DateTime.UtcNow.AddDays(-3), null)).StatusCode);

            // There are three finalized cases, Ann, Bob and Dee, across both reports, which fit on
            // one page of 10.
            var individual = await repo.GetAllFinalizedIndividualDocuments(org.Id, 0, 10, null!);
            Assert.Equal((200, "False False 0 3 1"), (individual.StatusCode, Files.Paging(individual)));
            var bob = Files.Data(await repo.GetAllFinalizedIndividualDocuments(org.Id, 0, 10, "BO"))["viewAllDocuments"]!.Single();
            Assert.Equal((cases["Bob"], "Springfield"), ((Guid)bob["CaseId"]!, (string)bob["Town"]!));
            Assert.Equal(404, (await repo.GetAllFinalizedIndividualDocuments(org.Id, 0, 10, "Cy")).StatusCode);

            // A case link is looked up with a null type and a passenger link with "passenger";
            // both return signed URLs for the stored paths.
            TemplateFiles.AssertSigned(await repo.GetFinalizedDocumentLinkById(cases["Ann"], null), "final/Ann.pdf");
            TemplateFiles.AssertSigned(await repo.GetFinalizedDocumentLinkById(pat, "passenger"), "final/Pat.pdf");
            // Dee is finalized but has no document path, so the call returns the string "false"
            // rather than a link.
            Assert.Equal("false", await repo.GetFinalizedDocumentLinkById(cases["Dee"], null));
            var db = _host.Db();
            var quin = db.Passengers.Add(new() { CaseId = cases["Dee"], Name = "Quin" }).Entity;
            await db.SaveChangesAsync();
            Assert.Equal("false", await repo.GetFinalizedDocumentLinkById(quin.Id, "passenger"));

            // Each signed URL is reduced to its key by removing the bucket segment from the path,
            // then the keys are sorted for comparison.
            async Task<string[]> Links(string? type) => (await repo.GetFinalizedCasesLinks(rollover, type)).Select(l => new Uri(l).AbsolutePath.Replace("/prms-private/", "")).Order().ToArray();
            // Only Ann and her passenger Pat have cover letters; Bob's single finalization stored
            // none.
            Assert.Equal(new[] { "letters/Ann.pdf", "letters/Pat.pdf" }, await Links("coverletter"));
            // Duplicates are kept: three links are returned for only two distinct marketing files.
            Assert.Equal(new[] { "marketing/Brochure.pdf", "marketing/Flyer.pdf", "marketing/Flyer.pdf" }, await Links("marketinglibrary"));
            // Ann's case file appears twice and Bob's once, because duplicates are not removed
            // here either.
            Assert.Equal(new[] { "cases/Rollover-Ann.pdf", "cases/Rollover-Ann.pdf", "cases/Rollover-Bob.pdf" }, await Links("case"));
            Assert.Equal(new[] { "final/Ann.pdf", "final/Bob.pdf", "final/Pat.pdf" }, await Links(null));

            var stored = await repo.GetReportAsync(rollover);
            Assert.Equal("Rollover", stored!.Name);
            stored.IsDownloadable = true;
            await repo.UpdateReportAsync(stored);
            Assert.True((await _host.Db().Reports.AsNoTracking().SingleAsync(r => r.Id == rollover)).IsDownloadable);
            // The flag written through UpdateReportAsync shows up in the grouped list.
            Assert.True((bool)(await Documents("Rollover", null, null)).Single()["IsDownloadable"]!);
        }
    }
}
