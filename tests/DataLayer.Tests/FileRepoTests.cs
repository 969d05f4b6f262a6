/*
 * Exercises the file repository through a shared TestHost. The tests cover the paged report list
 * with its filters, report and case views, qualification and verification, conversion, passengers
 * kept both as case JSON and as rows, and finalization with cover templates and marketing
 * libraries. Each test builds its own organisation, police template and uploaded report, so the
 * tests share no data. Results are checked both through the repository's answers and by reading
 * rows back with the Stored helper.
 */
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Dtos.FileDto.ViewCaseDtos;
using DataLayer.Dtos.FileDto.ViewFileDtos;
using DataLayer.Dtos.ReportDto;
using DataLayer.Repository.FileRepo;
using DataLayer.Repository.ReportRepo;
using GarsaLia.Configurations;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace DataLayer.Tests
{
    public class FileRepoTests : IClassFixture<TestHost>
    {
        /// <summary>
        /// Case type id set on Ann in the view test; ViewCaseById later reports that type's name as
        /// "owner", so the host's database must hold a case type with this id.
        /// </summary>
        private static readonly Guid Owner = Guid.Parse("6E1556F9-615C-4160-9B01-B5D49420A8F3");
        private readonly TestHost _host;
        public FileRepoTests(TestHost host) => _host = host;

        private IFileRepo Repo => _host.Get<IFileRepo>();
        /// <summary>
        /// Reads with AsNoTracking and loads logs and marketing rows, so assertions see what was
        /// written to the database, not a cached entity.
        /// </summary>
        private async Task<Case> Stored(Guid id) => await _host.Db().Cases.AsNoTracking().Include(c => c.CaseLogs).Include(c => c.CaseMarketings).SingleAsync(c => c.Id == id);

        [Fact]
        public async Task All_files_of_the_agency_are_paged_and_filtered_by_name_town_and_accident_date()
        {
            // Three reports belong to this organisation and one to another organisation. The other
            // organisation's report must never appear in the lists, even though it shares the town
            // and accident date of "Main St crash".
            var org = await _host.Organisation("files@prms.test");
            var springfield = await Files.PoliceTemplate(_host, org, "Springfield");
            var first = await Files.Upload(_host, org, springfield, "Main St crash", new DateTime(2024, 2, 1), "Ann:1-2", "Bob:3-4");
            await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Shelbyville"), "Bridge crash", new DateTime(2024, 2, 20), "Cy:1-2");
            await Files.Upload(_host, org, springfield, "Mall crash", new DateTime(2024, 4, 2));
            var other = await _host.Organisation("other-files@prms.test");
            await Files.Upload(_host, other, await Files.PoliceTemplate(_host, other, "Springfield"), "Not theirs", new DateTime(2024, 2, 1));
            var ann = (await Files.Cases(_host, first))[0].Id;
            // Only Ann is verified and qualified, so the Main St crash row should show 1 of 2
            // cases verified and 1 qualified.
            await Repo.VerifyCase(ann, org.Id);
            await Repo.QualifyCase(ann, QualificationStatuses.Qualified, org.Id, "ok");
            await _host.Get<IReportRepository>().Avoid(new AvoidReportDto { ReportId = first, IsAvoided = true, Message = "Twice" }, org.Id);

            // Page 0 with a page size of 2.
            var page = await Repo.GetAllFiles(org.Id, 0, 2);

            // The five paging values fit 3 reports split two per page: there is a next page, there
            // is no previous page, this is page 0, there are 3 reports in total and 2 pages.
            Assert.Equal((200, "Data found.", "True False 0 3 2"), (page.StatusCode, page.Title, Files.Paging(page)));
            // The order also fits both the latest upload first and the latest accident date first,
            // so it does not tell those two orderings apart.
            Assert.Equal(new[] { "Mall crash", "Bridge crash" }, Files.Data(page)["Templates"]!.Select(t => (string)t["FileName"]!));
            var main = Files.Data(await Repo.GetAllFiles(org.Id, 1, 2))["Templates"]!.Single().ToObject<ViewAllFilesDto>()!;
            // Verified reads "50%" because 1 of the 2 cases is verified. UnQualified is 1 because
            // Bob was never qualified, while StandBy stays 0.
            Assert.Equal(("Main St crash", "Springfield", "Olga", 2, "50%", 1, 1, 0), (main.FileName, main.Town, main.CreatedBy, main.TotalCases, main.Verified, main.Qualified, main.UnQualified, main.StandBy));
            // CreatedBy gives only the first name, while AvoidedBy gives the full name.
            Assert.Equal((true, "Twice", "Olga Owner"), (main.IsAvoided, main.AvoidedMessage, main.AvoidedBy));

            // filterBy 1 matches the file name, 2 matches the town, and 0 with from and to dates
            // filters on the accident date.
            async Task<IEnumerable<string>> Names(string query, int filterBy, string from = "", string to = "") =>
                Files.Data(await Repo.GetAllFiles(org.Id, 0, 10, query, filterBy, from, to))["Templates"]!.Select(t => (string)t["FileName"]!);
            // "MAIN" finds "Main St crash", so name matching ignores case.
            Assert.Equal(new[] { "Main St crash" }, await Names("MAIN", 1));
            Assert.Equal(new[] { "Bridge crash" }, await Names("shelby", 2));
            // Both bounds are inclusive: the range picks up 2024-02-01 and 2024-02-20 but excludes
            // April's Mall crash.
            Assert.Equal(new[] { "Bridge crash", "Main St crash" }, await Names("", 0, "2024-02-01", "2024-02-20"));
            Assert.Equal((404, "Data not found."), Files.StatusAndTitle(await Repo.GetAllFiles(org.Id, 0, 10, "nothing", 1)));
        }

        [Fact]
        public async Task A_report_and_its_cases_are_viewed_and_the_case_details_updated()
        {
            var org = await _host.Organisation("view@prms.test");
            // Cases are passed out of page order and the template carries "Name" and "Case No"
            // placeholders. The test then indexes the cases as Ann (1-3), Bob (4-9) and Cy
            // (10-12).
            var report = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Ogdenville", "Name", "Case No"), "Highway", new DateTime(2024, 5, 6), "Cy:10-12", "Ann:1-3", "Bob:4-9");
            var cases = await Files.Cases(_host, report);
            var (ann, bob, cy) = (cases[0].Id, cases[1].Id, cases[2].Id);
            await Repo.VerifyCase(bob, org.Id);

            var view = await Repo.ViewReportById(report, 0, 2);

            Assert.Equal((200, "Data found.", "True False 0 3 2"), (view.StatusCode, view.Title, Files.Paging(view)));
            var r = Files.Data(view)["Report"]!.ToObject<ViewReportDto>()!;
            // Three cases with only Bob verified give 1 verified and 2 unverified. None is
            // qualified yet, so all 3 count as unqualified.
            Assert.Equal(("Ogdenville", "Highway", "1.5 MB", 6, 3, 1, 2, 3), (r.TemplateName, r.ReportName, r.FileSize, r.TotalPages, r.TotalCases, r.VerifiedCases, r.UnVerifiedCases, r.UnQualifiedCases));
            Assert.Equal(new[] { "Ann:Automatic", "Bob:Automatic" }, r.Cases.Select(c => $"{c.ClientName}:{c.CaseExtractionMethod}"));
            // The logo comes back as a Google Cloud Storage signed URL, which carries the
            // X-Goog-Signature query parameter.
            Assert.Contains("X-Goog-Signature=", r.TemplateLogo);

            var forNew = Files.Data(await Repo.ViewReportForNewCaseById(report));
            TemplateFiles.AssertSigned((string)forNew["Report"]!["FilePath"]!, "reports/Highway.pdf");
            Assert.Equal(new[] { "Case No", "Name" }, forNew["Report"]!["Coordinates"]!.Select(c => (string)c["PlaceHolder"]!["Name"]!).Order());
            // Pages lists each existing case's page range; the result is sorted before comparing,
            // so "10-12" sorts before "4-9" as a string.
            Assert.Equal(new[] { "1-3", "10-12", "4-9" }, forNew["Pages"]!.Select(p => (string)p!).Order());

            // "Name" and "Case No" map onto the ClientName and CaseNo columns. "Vehicle" has no
            // column and survives only in the extracted data checked below.
            Assert.Equal((200, "Case updated successfully."), Files.StatusAndTitle(await Repo.UpdateCaseDetails(ann, new JObject { ["Name"] = "Ann Lee", ["Case No"] = "HW-77", ["Vehicle"] = "Truck" })));
            Assert.Equal((200, "Case type updated successfully."), Files.StatusAndTitle(await Repo.UpdateCaseType(ann, new UpdateCaseTypeDto { CaseTypeId = Owner })));
            var stored = await Stored(ann);
            Assert.Equal(("Ann Lee", "HW-77", Owner), (stored.ClientName, stored.CaseNo, stored.CaseTypeId!.Value));

            var caseView = await Repo.ViewCaseById(ann);

            var c = (ViewCaseDto)caseView.Data!;
            // NextCaseId follows page order: Ann's pages 1-3 are followed by Bob's pages 4-9.
            Assert.Equal((200, report, "Ann Lee", "HW-77", "1-3", bob, "owner"), (caseView.StatusCode, c.ReportId, c.ClientName, c.CaseNo, c.Pages, c.NextCaseId, c.CaseType!.Name));
            Assert.Equal(("Ann Lee", "Truck", "Highway", 0), ((string)c.ExtractedData["Name"]!, (string)c.ExtractedData["Vehicle"]!, (string)c.ExtractedData["Town"]!, c.ExtraData.Count));
            TemplateFiles.AssertSigned(c.FilePath, "cases/Highway-Ann.pdf");
            var bobView = (ViewCaseDto)(await Repo.ViewCaseById(bob)).Data!;
            Assert.Equal((cy, "Olga Owner", QualificationStatuses.Verified), (bobView.NextCaseId, bobView.CaseLogs.Single().UserName, bobView.CaseLogs.Single().QualificationStatus));
            // The last case by pages, Cy, has no successor, so its NextCaseId is Guid.Empty.
            Assert.Equal(Guid.Empty, ((ViewCaseDto)(await Repo.ViewCaseById(cy)).Data!).NextCaseId);

            // The update goes straight to the database, so the views are tested against null and
            // non-numeric page strings that the repository would not write itself.
            await _host.Db().Cases.Where(x => x.Id == cy).ExecuteUpdateAsync(s => s.SetProperty(x => x.Pages, (string?)null).SetProperty(x => x.ExtraData, (string?)null));
            await _host.Db().Cases.Where(x => x.Id == bob).ExecuteUpdateAsync(s => s.SetProperty(x => x.Pages, "iv-ix"));
            var (annView, cyView) = (await Repo.ViewCaseById(ann), await Repo.ViewCaseById(cy));
            // Ann still points to Bob even though Bob's pages now read "iv-ix". Cy, with null
            // pages and null extra data, still answers 200 with an empty passenger list.
            Assert.Equal((200, bob, 200, 0), (annView.StatusCode, ((ViewCaseDto)annView.Data!).NextCaseId, cyView.StatusCode, ((ViewCaseDto)cyView.Data!).ExtraData.Count));
            var first = await Repo.ViewReportById(report, 0, 1);
            Assert.Equal((200, "Ann Lee"), (first.StatusCode, Files.Data(first)["Report"]!["Cases"]!.Single()["ClientName"]!.ToString()));
        }

        [Fact]
        public async Task A_case_is_qualified_verified_and_converted_and_its_paths_picked_by_status()
        {
            var org = await _host.Organisation("qualify@prms.test");
            var report = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Capital City"), "Junction", new DateTime(2024, 6, 1), "Ann:1-2", "Bob:3-4", "Cy:5-6");
            var cases = await Files.Cases(_host, report);
            var (ann, bob, cy) = (cases[0].Id, cases[1].Id, cases[2].Id);

            // StandBy is set first and Qualified afterwards. Once the case is qualified,
            // StandByDate and UnQualifiedDate must both be null.
            Assert.Equal((200, "Case status successfully updated!"), Files.StatusAndTitle(await Repo.UpdateQualification(ann, new UpdateQualificationDto { status = QualificationStatuses.StandBy, Message = "Waiting for police" }, org.Id)));
            Assert.Equal((200, "Case qualified successfully."), Files.StatusAndTitle(await Repo.QualifyCase(ann, QualificationStatuses.Qualified, org.Id, "Good lead")));
            await Repo.UpdateQualification(bob, new UpdateQualificationDto { status = QualificationStatuses.Qualified, Message = "Fine" }, org.Id);
            await Repo.QualifyCase(cy, QualificationStatuses.StandBy, org.Id, "Later");
            var stored = await Stored(ann);
            Assert.Equal((QualificationStatuses.Qualified, null, null), (stored.QualificationStatus, stored.StandByDate, stored.UnQualifiedDate));
            Assert.InRange(stored.QualifiedDate!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(new[] { "Good lead", "Waiting for police" }, stored.CaseLogs.Select(l => l.Message).Order());
            // An unknown user id gives 404 here, even with an empty DTO.
            Assert.Equal((404, "User not found."), Files.StatusAndTitle(await Repo.UpdateQualification(ann, new UpdateQualificationDto(), Guid.NewGuid())));

            // Ann is qualified but not yet verified, so conversion is refused with the
            // not-verified answer.
            Assert.Equal((409, "Case is not verified."), Files.StatusAndTitle(await Repo.ConvertCase(ann)));
            // Cy is on standby and also unverified, yet the answer is the not-qualified one.
            // Conversion therefore checks qualification before verification.
            Assert.Equal((409, "Case is not qalified."), Files.StatusAndTitle(await Repo.ConvertCase(cy)));
            var verified = await Repo.VerifyCase(ann, org.Id);
            Assert.Equal((200, "Case verified successfully.", CaseVerificationStatuses.Verified), (verified.StatusCode, verified.Title, ((Case)verified.Data!).VerificationStatus));
            Assert.Equal((200, "Case converted successfully."), Files.StatusAndTitle(await Repo.ConvertCase(ann)));
            stored = await Stored(ann);
            Assert.Equal((CaseVerificationStatuses.Verified, true), (stored.VerificationStatus, stored.IsConverted));
            // The verification log uses the first name only and records the qualification status
            // Verified.
            Assert.Contains(stored.CaseLogs, l => (l.Message, l.QualificationStatus) == ("Olga marked this case as verified.", QualificationStatuses.Verified));

            // Results are sorted by client name so the assertions do not depend on the
            // repository's order.
            async Task<IEnumerable<string>> Paths(string type) => (await Repo.GetCasePathsAsync(report, type)).Select(c => c.ClientName!).Order();
            // "All" returns every case; Ann is included even after conversion.
            Assert.Equal(new[] { "Ann", "Bob", "Cy" }, await Paths("All"));
            // Bob was qualified through UpdateQualification and Ann through QualifyCase; both
            // count as qualified.
            Assert.Equal(new[] { "Ann", "Bob" }, await Paths("qualified"));
            Assert.Equal(new[] { "Cy" }, await Paths("standby"));
            Assert.Empty(await Paths("unqualified"));
        }

        [Fact]
        public async Task Jobs_on_an_unknown_report_or_case_answer_not_found()
        {
            var org = await _host.Organisation("missing@prms.test");
            var id = Guid.NewGuid();
            // All eleven operations are given the same unknown id, which is used both as a report
            // id and as a case id.
            var answers = new[]
            {
                await Repo.ViewReportById(id, 0, 2), await Repo.ViewReportForNewCaseById(id), await Repo.ViewCaseById(id),
                await Repo.UpdateCaseDetails(id, new JObject()), await Repo.UpdateCaseType(id, new UpdateCaseTypeDto()),
                await Repo.QualifyCase(id, QualificationStatuses.UnQualified, org.Id, ""), await Repo.VerifyCase(id, org.Id), await Repo.ConvertCase(id),
                await Repo.AddNewPassenger(new AddNewPassengerDto { CaseId = id }), await Repo.UpdatePassenger(id, new UpdatePassengerDto()), await Repo.RemovePassenger(id, new RemovePassengerDto()),
            };
            Assert.All(answers, a => Assert.Equal(404, a.StatusCode));
        }

        [Fact]
        public async Task Passengers_are_added_updated_and_removed_in_the_case_data_and_as_rows()
        {
            var org = await _host.Organisation("passengers@prms.test");
            var ann = (await Files.Cases(_host, await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Brockway"), "Bus", new DateTime(2024, 7, 1), "Ann:1-2")))[0];
            // The case's ExtraData holds passengers as a JSON array, and each element is one
            // passenger object.
            async Task<JArray> Extra() => JArray.Parse((await Stored(ann.Id)).ExtraData!);

            Assert.Equal((200, "New passenger added successfully."), Files.StatusAndTitle(await Repo.AddNewPassenger(new AddNewPassengerDto { CaseId = ann.Id, Passengers = new() { ["Name"] = "Pat", ["Seat"] = "2A" } })));
            await Repo.AddNewPassenger(new AddNewPassengerDto { CaseId = ann.Id, Passengers = new() { ["Name"] = "Sam" } });
            // Passengers are appended in the order they are added, so Pat is first. The Id read
            // from this element is used below to update Pat.
            var pat = (await Extra())[0];
            Assert.Equal("Pat 2A", $"{pat["Name"]} {pat["Seat"]}");
            Assert.Equal((200, "Passenger updated successfully."), Files.StatusAndTitle(await Repo.UpdatePassenger(ann.Id, new UpdatePassengerDto { Passengers = new() { ["Id"] = (string)pat["Id"]!, ["Seat"] = "3C" } })));
            // Only Pat's Seat changes to "3C"; Sam was added without a seat and still has none.
            Assert.Equal(new[] { "3C", null }, (await Extra()).Select(p => (string?)p["Seat"]));
            // Removal is matched on "Name" here, not on the Id.
            Assert.Equal((200, "Passenger removed successfully."), Files.StatusAndTitle(await Repo.RemovePassenger(ann.Id, new RemovePassengerDto { Passengers = new() { ["Name"] = "Sam" } })));
            Assert.Equal(new[] { "Pat" }, (await Extra()).Select(p => (string)p["Name"]!));

            // AddPassenger writes a Passengers row with the file and cover letter paths; this is
            // separate from the JSON kept in ExtraData.
            Assert.Equal((200, "Passenger added successfully."), Files.StatusAndTitle(await Repo.AddPassenger(ann, "final/Pat.pdf", "Pat", "letters/Pat.pdf")));
            var row = await _host.Db().Passengers.AsNoTracking().SingleAsync(p => p.CaseId == ann.Id);
            Assert.Equal(("Pat", "final/Pat.pdf", "letters/Pat.pdf"), (row.Name, row.FilePath, row.CoverLetter));
        }

        [Fact]
        public async Task Cases_are_finalized_with_a_cover_template_and_marketing_libraries()
        {
            var org = await _host.Organisation("finalize@prms.test");
            var report = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Cypress Creek"), "Rollover", new DateTime(2024, 8, 1), "Ann:1-2", "Bob:3-4", "Cy:5-6");
            var cases = await Files.Cases(_host, report);
            var (ann, bob, cy) = (cases[0].Id, cases[1].Id, cases[2].Id);
            var cover = await Files.CoverTemplate(_host, org, "Letter.pdf", "Name", "Case No");
            var (flyer, brochure) = (await Files.Marketing(_host, org, "Flyer.pdf"), await Files.Marketing(_host, org, "Brochure.pdf"));

            var coords = await Repo.GetCoordinatesForCoverTemplate(cover);
            Assert.Equal((200, "Data found.", "Case No,Name"), (coords.StatusCode, coords.Title, string.Join(",", ((List<Coordinate>)coords.Data!).Select(c => c.PlaceHolder!.Name).Order())));
            // A cover template with no coordinates gives 409 from the file repository, whereas the
            // download repository gives 404 in the same situation.
            Assert.Equal(409, (await Repo.GetCoordinatesForCoverTemplate(await Files.CoverTemplate(_host, org, "Plain.pdf"))).StatusCode);
            Assert.Equal(("covers/Letter.pdf", "marketing/Flyer.pdf"), ((await Repo.GetCovertemplateAsync(cover)).FilePath, (await Repo.GetMarketingLibraryAsync(flyer)).FilePath));

            // The single-case overload takes typed items: one "case", one "covertemplate" and any
            // number of "marketinglibrary" entries.
            var one = await Repo.FinalizeCase(new List<FinalizeCaseDto2> { new() { type = "case", Id = ann }, new() { type = "covertemplate", Id = cover }, new() { type = "marketinglibrary", Id = flyer }, new() { type = "marketinglibrary", Id = brochure } });
            // One repository instance both loads Bob and bulk-finalizes him, so the case passed to
            // it is the one it loaded.
            var repo = Repo;
            var bobCase = await repo.GetCaseAsync(bob);
            // The bulk overload returns a bool and takes the case entity and the cover letter path
            // directly.
            var bulk = await repo.FinalizeCase(new List<FinalizeBulkDto2> { new() { type = "covertemplate", Id = cover }, new() { type = "marketinglibrary", Id = flyer } }, bobCase, "letters/Bob.pdf");

            Assert.Equal((200, "Case finalized successfully.", true, "Rollover"), (one.StatusCode, one.Title, bulk, bobCase.Report!.Name));
            var (a, b) = (await Stored(ann), await Stored(bob));
            // Marketing ids are stored joined with ";" in the order given, with one CaseMarketings
            // row for each. Only the bulk path sets IsDownloadable.
            Assert.Equal((CaseStatuses.Finalized, cover, $"{flyer};{brochure}", 2, false), (a.Status, a.CoverTemplateId!.Value, a.MarketingLibrariesIds, a.CaseMarketings.Count, a.IsDownloadable));
            Assert.Equal((CaseStatuses.Finalized, cover, $"{flyer}", "letters/Bob.pdf", true), (b.Status, b.CoverTemplateId!.Value, b.MarketingLibrariesIds, b.CoverTempaltePath, b.IsDownloadable));
            // FinalizedDate is compared with UtcNow, unlike the local-time dates checked in the
            // qualification test.
            Assert.InRange(b.FinalizedDate!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // "all" now returns only Cy, because finalized cases are left out of the path list.
            Assert.Equal(new[] { "Cy" }, (await Repo.GetCasePathsAsync(report, "all")).Select(c => c.ClientName));

            // An unknown marketing library id makes bulk finalization return false.
            Assert.False(await repo.FinalizeCase(new List<FinalizeBulkDto2> { new() { type = "covertemplate", Id = cover }, new() { type = "marketinglibrary", Id = Guid.NewGuid() } }, await repo.GetCaseAsync(cy), "x.pdf"));
            // A "case" item without a cover template gives 500, and the next line confirms Cy's
            // status stays Pending.
            Assert.Equal(500, (await Repo.FinalizeCase(new List<FinalizeCaseDto2> { new() { type = "case", Id = cy } })).StatusCode);
            Assert.Equal(CaseStatuses.Pending, (await Stored(cy)).Status);
        }
    }
}
