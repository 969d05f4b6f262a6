using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Dtos.FileDto.ViewCaseDtos;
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
        private static readonly Guid Owner = Guid.Parse("6E1556F9-615C-4160-9B01-B5D49420A8F3");
        private readonly TestHost _host;
        public FileRepoTests(TestHost host) => _host = host;

        private IFileRepo Repo => _host.Get<IFileRepo>();

        [Fact]
        public async Task All_files_of_the_agency_are_paged_and_filtered_by_name_town_and_accident_date()
        {
            var org = await _host.Organisation("files@prms.test");
            var springfield = await Files.PoliceTemplate(_host, org, "Springfield");
            var shelbyville = await Files.PoliceTemplate(_host, org, "Shelbyville");
            var first = await Files.Upload(_host, org, springfield, "Main St crash", new DateTime(2024, 2, 1), "Ann:1-2", "Bob:3-4");
            await Files.Upload(_host, org, shelbyville, "Bridge crash", new DateTime(2024, 2, 20), "Cy:1-2");
            await Files.Upload(_host, org, springfield, "Mall crash", new DateTime(2024, 4, 2));
            var other = await _host.Organisation("other-files@prms.test");
            await Files.Upload(_host, other, await Files.PoliceTemplate(_host, other, "Springfield"), "Not theirs", new DateTime(2024, 2, 1));
            var ann = (await Files.Cases(_host, first))[0].Id;
            await Repo.VerifyCase(ann, org.Id);
            await Repo.QualifyCase(ann, QualificationStatuses.Qualified, org.Id, "ok");
            await _host.Get<IReportRepository>().Avoid(new AvoidReportDto { ReportId = first, IsAvoided = true, Message = "Twice" }, org.Id);

            var page = await Repo.GetAllFiles(org.Id, 0, 2);

            Assert.Equal((200, "Data found."), (page.StatusCode, page.Title));
            var data = TestHost.Json(page.Data);
            Assert.Equal((true, false, 0, 3, 2), ((bool)data["HasNext"]!, (bool)data["HasPrevious"]!, (int)data["PageNo"]!, (int)data["TotalItems"]!, (int)data["TotalPages"]!));
            Assert.Equal(new[] { "Mall crash", "Bridge crash" }, data["Templates"]!.Select(t => (string)t["FileName"]!));
            var last = (await Repo.GetAllFiles(org.Id, 1, 2)).Data;
            var main = TestHost.Json(last)["Templates"]!.Single();
            Assert.Equal(("Main St crash", "Springfield", "Olga", 2, "50%", 1, 1, 0), ((string)main["FileName"]!, (string)main["Town"]!, (string)main["CreatedBy"]!, (int)main["TotalCases"]!, (string)main["Verified"]!, (int)main["Qualified"]!, (int)main["UnQualified"]!, (int)main["StandBy"]!));
            Assert.Equal((true, "Twice", "Olga Owner"), ((bool)main["IsAvoided"]!, (string)main["AvoidedMessage"]!, (string)main["AvoidedBy"]!));

            async Task<string[]> Names(string query, int filterBy, string from = "", string to = "") =>
                TestHost.Json((await Repo.GetAllFiles(org.Id, 0, 10, query, filterBy, from, to)).Data)["Templates"]!.Select(t => (string)t["FileName"]!).ToArray();
            Assert.Equal(new[] { "Main St crash" }, await Names("MAIN", 1));
            Assert.Equal(new[] { "Bridge crash" }, await Names("shelby", 2));
            Assert.Equal(new[] { "Bridge crash", "Main St crash" }, await Names("", 0, "2024-02-01", "2024-02-20"));
            Assert.Equal(404, (await Repo.GetAllFiles(org.Id, 0, 10, "nothing", 1)).StatusCode);
        }

        [Fact]
        public async Task A_report_and_its_cases_are_viewed_and_the_case_details_updated()
        {
            var org = await _host.Organisation("view@prms.test");
            var template = await Files.PoliceTemplate(_host, org, "Ogdenville", "Name", "Case No");
            var report = await Files.Upload(_host, org, template, "Highway", new DateTime(2024, 5, 6), "Cy:10-12", "Ann:1-3", "Bob:4-9");
            var cases = await Files.Cases(_host, report);
            var (ann, bob, cy) = (cases[0].Id, cases[1].Id, cases[2].Id);
            await Repo.VerifyCase(bob, org.Id);

            var view = await Repo.ViewReportById(report, 0, 2);

            Assert.Equal((200, "Data found."), (view.StatusCode, view.Title));
            var data = TestHost.Json(view.Data);
            Assert.Equal((true, 3, 2), ((bool)data["HasNext"]!, (int)data["TotalItems"]!, (int)data["TotalPages"]!));
            var r = data["Report"]!;
            Assert.Equal(("Ogdenville", "Highway", "1.5 MB", 6, 3, 1, 2, 3), ((string)r["TemplateName"]!, (string)r["ReportName"]!, (string)r["FileSize"]!, (int)r["TotalPages"]!, (int)r["TotalCases"]!, (int)r["VerifiedCases"]!, (int)r["UnVerifiedCases"]!, (int)r["UnQualifiedCases"]!));
            Assert.Equal(new[] { "Ann", "Bob" }, r["Cases"]!.Select(c => (string)c["ClientName"]!));
            Assert.Equal("Automatic", (string)r["Cases"]![0]!["CaseExtractionMethod"]!);
            Assert.Contains("X-Goog-Signature=", (string)r["TemplateLogo"]!);
            Assert.Equal(404, (await Repo.ViewReportById(Guid.NewGuid(), 0, 2)).StatusCode);

            var forNew = await Repo.ViewReportForNewCaseById(report);
            Assert.Equal(200, forNew.StatusCode);
            var n = TestHost.Json(forNew.Data);
            Files.IsLink((string)n["Report"]!["FilePath"]!, "reports/Highway.pdf");
            Assert.Equal(new[] { "Case No", "Name" }, n["Report"]!["Coordinates"]!.Select(c => (string)c["PlaceHolder"]!["Name"]!).OrderBy(x => x));
            Assert.Equal(new[] { "1-3", "10-12", "4-9" }, n["Pages"]!.Select(p => (string)p!).OrderBy(x => x));
            Assert.Equal(404, (await Repo.ViewReportForNewCaseById(Guid.NewGuid())).StatusCode);

            var details = await Repo.UpdateCaseDetails(ann, new JObject { ["Name"] = "Ann Lee", ["Case No"] = "HW-77", ["Vehicle"] = "Truck" });
            Assert.Equal((200, "Case updated successfully."), (details.StatusCode, details.Title));
            var type = await Repo.UpdateCaseType(ann, new UpdateCaseTypeDto { CaseTypeId = Owner });
            Assert.Equal((200, "Case type updated successfully."), (type.StatusCode, type.Title));
            var stored = await _host.Db().Cases.AsNoTracking().SingleAsync(c => c.Id == ann);
            Assert.Equal(("Ann Lee", "HW-77", Owner), (stored.ClientName, stored.CaseNo, stored.CaseTypeId!.Value));

            var caseView = await Repo.ViewCaseById(ann);

            Assert.Equal(200, caseView.StatusCode);
            var c = (ViewCaseDto)caseView.Data!;
            Assert.Equal((report, "Ann Lee", "HW-77", "1-3", bob, "owner"), (c.ReportId, c.ClientName, c.CaseNo, c.Pages, c.NextCaseId, c.CaseType!.Name));
            Assert.Equal(("Ann Lee", "Truck", "Highway"), ((string)c.ExtractedData["Name"]!, (string)c.ExtractedData["Vehicle"]!, (string)c.ExtractedData["Town"]!));
            Assert.Empty(c.ExtraData);
            Files.IsLink(c.FilePath, "cases/Highway-Ann.pdf");
            Assert.Equal(cy, ((ViewCaseDto)(await Repo.ViewCaseById(bob)).Data!).NextCaseId);
            var bobView = (ViewCaseDto)(await Repo.ViewCaseById(bob)).Data!;
            Assert.Equal(("Olga Owner", QualificationStatuses.Verified), (bobView.CaseLogs.Single().UserName, bobView.CaseLogs.Single().QualificationStatus));
            Assert.Equal(Guid.Empty, ((ViewCaseDto)(await Repo.ViewCaseById(cy)).Data!).NextCaseId);
            Assert.Equal(404, (await Repo.ViewCaseById(Guid.NewGuid())).StatusCode);
        }

        [Fact]
        public async Task A_case_is_qualified_verified_and_converted_and_its_paths_picked_by_status()
        {
            var org = await _host.Organisation("qualify@prms.test");
            var report = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Capital City"), "Junction", new DateTime(2024, 6, 1), "Ann:1-2", "Bob:3-4", "Cy:5-6");
            var cases = await Files.Cases(_host, report);
            var (ann, bob, cy) = (cases[0].Id, cases[1].Id, cases[2].Id);

            var standBy = await Repo.UpdateQualification(ann, new UpdateQualificationDto { status = QualificationStatuses.StandBy, Message = "Waiting for police" }, org.Id);
            Assert.Equal((200, "Case status successfully updated!"), (standBy.StatusCode, standBy.Title));
            var qualified = await Repo.QualifyCase(ann, QualificationStatuses.Qualified, org.Id, "Good lead");
            Assert.Equal((200, "Case qualified successfully."), (qualified.StatusCode, qualified.Title));
            await Repo.UpdateQualification(bob, new UpdateQualificationDto { status = QualificationStatuses.Qualified, Message = "Fine" }, org.Id);
            await Repo.QualifyCase(cy, QualificationStatuses.StandBy, org.Id, "Later");
            var stored = await _host.Db().Cases.AsNoTracking().Include(c => c.CaseLogs).SingleAsync(c => c.Id == ann);
            Assert.Equal((QualificationStatuses.Qualified, null, null), (stored.QualificationStatus, stored.StandByDate, stored.UnQualifiedDate));
            Assert.InRange(stored.QualifiedDate!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(new[] { "Good lead", "Waiting for police" }, stored.CaseLogs.OrderBy(l => l.Message).Select(l => l.Message));
            Assert.Equal(404, (await Repo.UpdateQualification(ann, new UpdateQualificationDto { status = QualificationStatuses.UnQualified }, Guid.NewGuid())).StatusCode);
            Assert.Equal(404, (await Repo.QualifyCase(Guid.NewGuid(), QualificationStatuses.UnQualified, org.Id, "")).StatusCode);

            var notVerified = await Repo.ConvertCase(ann);
            Assert.Equal((409, "Case is not verified."), (notVerified.StatusCode, notVerified.Title));
            Assert.Equal((409, "Case is not qalified."), ((await Repo.ConvertCase(cy)).StatusCode, (await Repo.ConvertCase(cy)).Title));
            var verified = await Repo.VerifyCase(ann, org.Id);
            Assert.Equal((200, "Case verified successfully.", CaseVerificationStatuses.Verified), (verified.StatusCode, verified.Title, ((Case)verified.Data!).VerificationStatus));
            var converted = await Repo.ConvertCase(ann);
            Assert.Equal((200, "Case converted successfully."), (converted.StatusCode, converted.Title));
            stored = await _host.Db().Cases.AsNoTracking().Include(c => c.CaseLogs).SingleAsync(c => c.Id == ann);
            Assert.Equal((CaseVerificationStatuses.Verified, true), (stored.VerificationStatus, stored.IsConverted));
            Assert.Contains(stored.CaseLogs, l => l.Message == "Olga marked this case as verified." && l.QualificationStatus == QualificationStatuses.Verified);
            Assert.Equal(404, (await Repo.VerifyCase(Guid.NewGuid(), org.Id)).StatusCode);
            Assert.Equal(404, (await Repo.ConvertCase(Guid.NewGuid())).StatusCode);

            async Task<string[]> Paths(string type) => (await Repo.GetCasePathsAsync(report, type)).Select(c => c.ClientName!).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { "Ann", "Bob", "Cy" }, await Paths("All"));
            Assert.Equal(new[] { "Ann", "Bob" }, await Paths("qualified"));
            Assert.Equal(new[] { "Cy" }, await Paths("standby"));
            Assert.Empty(await Paths("unqualified"));
        }

        [Fact]
        public async Task Passengers_are_added_updated_and_removed_in_the_case_data_and_as_rows()
        {
            var org = await _host.Organisation("passengers@prms.test");
            var report = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Brockway"), "Bus", new DateTime(2024, 7, 1), "Ann:1-2");
            var ann = (await Files.Cases(_host, report))[0];
            async Task<JArray> Extra() => JArray.Parse((await _host.Db().Cases.AsNoTracking().SingleAsync(c => c.Id == ann.Id)).ExtraData!);

            var added = await Repo.AddNewPassenger(new AddNewPassengerDto { CaseId = ann.Id, Passengers = new() { ["Name"] = "Pat", ["Seat"] = "2A" } });
            await Repo.AddNewPassenger(new AddNewPassengerDto { CaseId = ann.Id, Passengers = new() { ["Name"] = "Sam" } });

            Assert.Equal((200, "New passenger added successfully."), (added.StatusCode, added.Title));
            var pat = (await Extra()).Single(p => (string)p["Name"]! == "Pat");
            Assert.Equal("2A", (string)pat["Seat"]!);
            var updated = await Repo.UpdatePassenger(ann.Id, new UpdatePassengerDto { Passengers = new() { ["Id"] = (string)pat["Id"]!, ["Seat"] = "3C" } });
            Assert.Equal((200, "Passenger updated successfully."), (updated.StatusCode, updated.Title));
            Assert.Equal(new[] { "3C", null }, (await Extra()).Select(p => (string?)p["Seat"]));
            var removed = await Repo.RemovePassenger(ann.Id, new RemovePassengerDto { Passengers = new() { ["Name"] = "Sam" } });
            Assert.Equal((200, "Passenger removed successfully."), (removed.StatusCode, removed.Title));
            Assert.Equal(new[] { "Pat" }, (await Extra()).Select(p => (string)p["Name"]!));
            Assert.Single(((ViewCaseDto)(await Repo.ViewCaseById(ann.Id)).Data!).ExtraData);
            foreach (var missing in new[] {
                await Repo.AddNewPassenger(new AddNewPassengerDto { CaseId = Guid.NewGuid(), Passengers = new() }),
                await Repo.UpdatePassenger(Guid.NewGuid(), new UpdatePassengerDto { Passengers = new() }),
                await Repo.RemovePassenger(Guid.NewGuid(), new RemovePassengerDto { Passengers = new() }),
                await Repo.UpdateCaseType(Guid.NewGuid(), new UpdateCaseTypeDto()),
                await Repo.UpdateCaseDetails(Guid.NewGuid(), new JObject()) })
                Assert.Equal(404, missing.StatusCode);

            var row = await Repo.AddPassenger(ann, "finalized/Bus-Pat.pdf", "Pat", "finalized/Bus-Pat-cover.pdf");

            Assert.Equal((200, "Passenger added successfully."), (row.StatusCode, row.Title));
            var passenger = await _host.Db().Passengers.AsNoTracking().SingleAsync(p => p.CaseId == ann.Id);
            Assert.Equal(("Pat", "finalized/Bus-Pat.pdf", "finalized/Bus-Pat-cover.pdf"), (passenger.Name, passenger.FilePath, passenger.CoverLetter));
        }

        [Fact]
        public async Task Cases_are_finalized_with_a_cover_template_and_marketing_libraries()
        {
            var org = await _host.Organisation("finalize@prms.test");
            var report = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Cypress Creek"), "Rollover", new DateTime(2024, 8, 1), "Ann:1-2", "Bob:3-4", "Cy:5-6");
            var cases = await Files.Cases(_host, report);
            var cover = await Files.CoverTemplate(_host, org, "Letter.pdf", "Name", "Case No");
            var bare = await Files.CoverTemplate(_host, org, "Plain.pdf");
            var (flyer, brochure) = (await Files.Marketing(_host, org, "Flyer.pdf"), await Files.Marketing(_host, org, "Brochure.pdf"));

            var coords = await Repo.GetCoordinatesForCoverTemplate(cover);
            Assert.Equal((200, "Data found."), (coords.StatusCode, coords.Title));
            Assert.Equal(new[] { "Case No", "Name" }, ((List<Coordinate>)coords.Data!).Select(c => c.PlaceHolder!.Name).OrderBy(x => x));
            Assert.Equal(409, (await Repo.GetCoordinatesForCoverTemplate(bare)).StatusCode);
            Assert.Equal(("Letter.pdf", "covers/Letter.pdf"), ((await Repo.GetCovertemplateAsync(cover)).Name, (await Repo.GetCovertemplateAsync(cover)).FilePath));
            Assert.Equal("marketing/Flyer.pdf", (await Repo.GetMarketingLibraryAsync(flyer)).FilePath);

            var one = await Repo.FinalizeCase(new List<FinalizeCaseDto2> { new() { type = "case", Id = cases[0].Id }, new() { type = "covertemplate", Id = cover }, new() { type = "marketinglibrary", Id = flyer }, new() { type = "marketinglibrary", Id = brochure } });

            Assert.Equal((200, "Case finalized successfully."), (one.StatusCode, one.Title));
            var repo = Repo;
            var bob = await repo.GetCaseAsync(cases[1].Id);
            Assert.Equal("Rollover", bob.Report!.Name);
            Assert.True(await repo.FinalizeCase(new List<FinalizeBulkDto2> { new() { type = "covertemplate", Id = cover }, new() { type = "marketinglibrary", Id = flyer } }, bob, "finalized/Rollover-Bob-cover.pdf"));
            var stored = await _host.Db().Cases.AsNoTracking().Include(c => c.CaseMarketings).Where(c => c.ReportId == report).OrderBy(c => c.ClientName).ToListAsync();
            Assert.Equal((CaseStatuses.Finalized, cover, $"{flyer};{brochure}", 2, false), (stored[0].Status, stored[0].CoverTemplateId!.Value, stored[0].MarketingLibrariesIds, stored[0].CaseMarketings.Count, stored[0].IsDownloadable));
            Assert.Equal((CaseStatuses.Finalized, cover, $"{flyer}", "finalized/Rollover-Bob-cover.pdf", true), (stored[1].Status, stored[1].CoverTemplateId!.Value, stored[1].MarketingLibrariesIds, stored[1].CoverTempaltePath, stored[1].IsDownloadable));
            Assert.InRange(stored[1].FinalizedDate!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(new[] { "Cy" }, (await Repo.GetCasePathsAsync(report, "all")).Select(c => c.ClientName));

            var cy = await repo.GetCaseAsync(cases[2].Id);
            Assert.False(await repo.FinalizeCase(new List<FinalizeBulkDto2> { new() { type = "covertemplate", Id = cover }, new() { type = "marketinglibrary", Id = Guid.NewGuid() } }, cy, "x.pdf"));
            Assert.Equal(500, (await Repo.FinalizeCase(new List<FinalizeCaseDto2> { new() { type = "case", Id = cases[2].Id } })).StatusCode);
            Assert.Equal(CaseStatuses.Pending, (await _host.Db().Cases.AsNoTracking().SingleAsync(c => c.Id == cases[2].Id)).Status);
        }
    }
}
