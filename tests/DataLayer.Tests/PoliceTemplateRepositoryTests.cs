/*
 * Tests the police-template repository the way the web layer uses it: the PDF is first written to
 * object storage under a key, and the repository is then handed only that key. TemplateFiles holds
 * the shared steps: storing a file, checking that returned paths are signed links to the key,
 * unwrapping list pages, uploading a report against a template, and building a coordinate box. The
 * tests cover upload, reading with placeholders and boxes, updating boxes by their Id, list paging
 * and filters, and a delete that takes boxes, reports and cases along. Each cross-organisation
 * call here is expected to answer 404 "Data not found." and leave data untouched.
 */
using System.Text;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto;
using DataLayer.Dtos.ReportDto;
using DataLayer.Dtos.ReportDto.UploadReportDtos;
using DataLayer.Repository.PoliceTemplateRepo;
using DataLayer.Repository.ReportRepo;
using DataLayer.Utils.CustomIFormFile;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Utils;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace DataLayer.Tests
{
    /// <summary>What the web layer does around the template jobs: the file goes to storage first, the repository gets its key.</summary>
    internal static class TemplateFiles
    {
        /// <summary>
        /// The content starts with a PDF header followed by the name, so each file's bytes differ.
        /// </summary>
        public static CustomFormFile Pdf(string name) => new(new MemoryStream(Encoding.UTF8.GetBytes("%PDF-1.4 " + name)), name, "application/pdf");

        public static async Task<string> Put(TestHost host, string key)
        {
            // A key passed with no separate name is stored as given in the private bucket. The
            // assert stops a test early if storage refused it.
            var stored = (IDictionary<string, object?>)await host.Get<IObjectStorageService>().CreateObject(key, Pdf(Path.GetFileName(key)));
            Assert.Equal(200, stored["StatusCode"]);
            return key;
        }

        public static void AssertSigned(string? url, string key)
        {
            // Responses carry a signed link to the private object rather than the raw key the
            // database keeps. The check therefore covers the prefix up to the query string plus
            // the presence of a signature.
            Assert.StartsWith("https://storage.googleapis.com/prms-private/" + key + "?", url);
            Assert.Contains("X-Goog-Signature=", url);
        }

        /// <summary>A list page as JSON, or null when the list answered 404 "Data not found.".</summary>
        public static async Task<JToken?> Page(Task<ResponseType> call)
        {
            var resp = await call;
            // Only a 404 titled "Data not found." counts as an empty list. Any other title must
            // come with 200, so unexpected errors fail here.
            Assert.Equal(resp.Title == "Data not found." ? 404 : 200, resp.StatusCode);
            return resp.StatusCode == 200 ? TestHost.Json(resp.Data) : null;
        }

        public static async Task<Guid> Report(TestHost host, Guid policeTemplateId, Guid userId, params object[] extracted)
        {
            // One case is built per extracted object, and the page and case counts both equal the
            // number of objects. Each case takes its own case number and file path from its index.
            var resp = await host.Get<IReportRepository>().UploadReport(new UploadReportDto
            {
                Report = Pdf("report.pdf"), ReportName = "report.pdf", FilePath = "reports/report.pdf", ReportDate = DateTime.UtcNow.Date,
                TotalPages = extracted.Length, TotalCases = extracted.Length, PoliceTemplateId = policeTemplateId,
                uploadCaseDtos = extracted.Select((e, i) => new UploadCaseDto { ClientName = "Client", CaseName = "Case", CaseNo = "C-" + i, FilePath = $"cases/{i}.pdf", extracteddata = e }).ToList(),
            }, userId);
            Assert.Equal(200, resp.StatusCode);
            // The report id is read from the serialised response data under "reportid".
            return (Guid)TestHost.Json(resp.Data)["reportid"]!;
        }

        /// <summary>
        /// The box is always 100 wide: X2 is x1 + 100, so Box(id, 5) gives X1 5 and X2 105. Each
        /// call makes a new box Id, which the update uses to tell a new box from a changed one.
        /// </summary>
        public static UpdateCoordinatesDto Box(Guid placeHolderId, double x1, double boxHeight = 10) =>
            new() { Id = Guid.NewGuid(), PlaceHolderId = placeHolderId, X1 = x1, Y1 = 20, X2 = x1 + 100, Y2 = 40, CanvasWidth = 600, CanvasHeight = 800, BoxWidth = 100, BoxHeight = boxHeight, PageNo = 1 };
    }

    public class PoliceTemplateRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public PoliceTemplateRepositoryTests(TestHost host) => _host = host;
        private IPoliceTemplateRepository Repo => _host.Get<IPoliceTemplateRepository>();

        private async Task<Guid> Upload(User org, string name)
        {
            // Keys are per organisation and per name, so the delete test can predict the key it
            // gets back.
            var key = await TemplateFiles.Put(_host, $"police/{org.Id}/{name}.pdf");
            var resp = await Repo.UploadPoliceTemplate(new CreatePoliceTemplateDto { Name = name, FilePath = key }, org.Id, name + ".pdf");
            Assert.Equal(200, resp.StatusCode);
            return ((PoliceTemplate)resp.Data!).Id;
        }

        [Fact]
        public async Task Upload_read_with_placeholders_and_coordinates_added_changed_removed()
        {
            var org = await _host.Organisation("police-crud@prms.test");
            Assert.Equal(org.Id, (await Repo.GetUserAsync(org.Id)).Id);
            var key = await TemplateFiles.Put(_host, "police/crud.pdf");

            var uploaded = await Repo.UploadPoliceTemplate(new CreatePoliceTemplateDto { Name = "Crash form", FilePath = key }, org.Id, "crash-form.pdf");
            Assert.Equal((200, "Template uploaded successfully."), (uploaded.StatusCode, uploaded.Title));
            var template = (PoliceTemplate)uploaded.Data!;
            TemplateFiles.AssertSigned(template.FilePath, key);
            var stored = await _host.Db().PoliceTemplates.AsNoTracking().SingleAsync(t => t.Id == template.Id);
            // The row stores the raw key, while the returned entity above carried a signed link.
            // The uploader becomes both owner and creator.
            Assert.Equal(("Crash form", "crash-form.pdf", key, org.Id, org.Id), (stored.Name, stored.FileName, stored.FilePath, stored.UserId, stored.CreatedById!.Value));

            var name = await _host.Db().PlaceHolders.AsNoTracking().SingleAsync(p => p.UserId == org.Id && p.Name == "Name");
            var box = TemplateFiles.Box(name.Id, 5);
            // The first update with an unseen box Id adds the coordinate.
            var added = await Repo.UpdatePoliceTemplate(new UpdatePoliceTemplateDto { PoliceTemplateId = template.Id, updateCoordinatesDtos = { box } }, org.Id);
            Assert.Equal((200, "Police template updated successfully."), (added.StatusCode, added.Title));
            // Same Id with a new X1, so the second update changes that row instead of adding one.
            // X2 stays 105 because only X1 was edited on the dto.
            box.X1 = 50;
            Assert.Equal(200, (await Repo.UpdatePoliceTemplate(new UpdatePoliceTemplateDto { PoliceTemplateId = template.Id, updateCoordinatesDtos = { box } }, org.Id)).StatusCode);
            // Another organisation can neither add a box to this template nor overwrite its box through a template of its own.
            var other = await _host.Organisation("police-crud-other@prms.test");
            var otherId = await Upload(other, "Other");
            box.X1 = 9;
            // First pair: the other organisation targets this template with a new box. Second
            // pair: it targets its own template with the existing box Id and X1 9. Both answer
            // 404, so X1 stays 50.
            foreach (var (templateId, b) in new[] { (template.Id, TemplateFiles.Box(name.Id, 9)), (otherId, box) })
                Assert.Equal((404, "Data not found."), await Repo.UpdatePoliceTemplate(new UpdatePoliceTemplateDto { PoliceTemplateId = templateId, updateCoordinatesDtos = { b } }, other.Id) is var r ? (r.StatusCode, r.Title) : default);
            // SingleAsync shows that the repeated updates left exactly one coordinate row for the
            // template.
            var coordinate = await _host.Db().Coordinates.AsNoTracking().SingleAsync(c => c.PoliceTemplateId == template.Id);
            Assert.Equal((box.Id, name.Id, 50d, 105d), (coordinate.Id, coordinate.PlaceHolderId, coordinate.X1, coordinate.X2));
            // The owner's update set UpdatedById; the refused calls did not change it.
            Assert.Equal(org.Id, (await _host.Db().PoliceTemplates.AsNoTracking().SingleAsync(t => t.Id == template.Id)).UpdatedById);

            var got = await Repo.GetTemplateById(template.Id, org.Id);
            Assert.Equal(200, got.StatusCode);
            var view = TestHost.Json(got.Data);
            TemplateFiles.AssertSigned((string?)view["FilePath"], key);
            Assert.Equal(("Crash form", "crash-form.pdf"), ((string)view["Name"]!, (string)view["FileName"]!));
            // The view lists each placeholder of the organisation, here the two seeded defaults,
            // each with its box or null.
            Assert.Equal(new[] { "Case No", "Name" }, view["PlaceHolders"]!.Select(p => (string)p["Name"]!).OrderBy(n => n));
            var nameBox = view["PlaceHolders"]!.Single(p => (string)p["Name"]! == "Name")["Coordinates"]!;
            Assert.Equal((box.Id, 50d, 1), ((Guid)nameBox["Id"]!, (double)nameBox["X1"]!, (int)nameBox["PageNo"]!));
            // A placeholder with no box on this template has Coordinates serialised as JSON null,
            // not as an empty object.
            Assert.Equal(JTokenType.Null, view["PlaceHolders"]!.Single(p => (string)p["Name"]! == "Case No")["Coordinates"]!.Type);

            // Coordinates are removed by the box Id, not by template or placeholder.
            var removed = await Repo.DeleteCoordinatesForPlaceHolder(box.Id);
            Assert.Equal((200, "Coordianates removed successfully."), (removed.StatusCode, removed.Title));
            Assert.False(await _host.Db().Coordinates.AnyAsync(c => c.Id == box.Id));
            Assert.Equal(404, (await Repo.DeleteCoordinatesForPlaceHolder(box.Id)).StatusCode);

            // An update carrying no boxes is refused with 403 rather than treated as a no-op.
            var empty = await Repo.UpdatePoliceTemplate(new UpdatePoliceTemplateDto { PoliceTemplateId = template.Id }, org.Id);
            Assert.Equal((403, "No coordinates found! please provide proper coordinates."), (empty.StatusCode, empty.Title));
        }

        [Fact]
        public async Task List_is_own_newest_first_paged_and_filtered_by_query_and_dates()
        {
            var org = await _host.Organisation("police-list@prms.test");
            var other = await _host.Organisation("police-list-other@prms.test");
            var alpha = await Upload(org, "Alpha");
            await Upload(org, "Beta");
            await Upload(org, "Gamma");
            await Upload(other, "Alpha two");
            // Invite returns a second user of the same organisation. Its update below makes it
            // Alpha's last updater.
            var updater = await AccountSteps.Invite(_host, org, "police-updater@prms.test");
            var placeHolder = await _host.Db().PlaceHolders.AsNoTracking().FirstAsync(p => p.UserId == org.Id);
            Assert.Equal(200, (await Repo.UpdatePoliceTemplate(new UpdatePoliceTemplateDto { PoliceTemplateId = alpha, updateCoordinatesDtos = { TemplateFiles.Box(placeHolder.Id, 1) } }, updater.Id)).StatusCode);

            // Dates go in as yyyy-MM-dd strings taken from local time, and offsets of whole days
            // place today's records inside or outside a window.
            string day(int d) => DateTime.Now.AddDays(d).ToString("yyyy-MM-dd");
            // Each call lists for the owner organisation. Empty strings leave the query and date
            // filters unset.
            Task<JToken?> List(int pageNo, int pageSize, string query = "", int filterBy = 0, string fc = "", string tc = "", string fu = "", string tu = "") =>
                TemplateFiles.Page(Repo.GetAllTemplates(org.Id, pageNo, pageSize, query, filterBy, fc, tc, fu, tu));

            var page = (await List(0, 2))!;
            // Three own templates are counted and the other organisation's is excluded, so page
            // size 2 gives 2 pages, newest first, with a zero-based currentPage. These keys are
            // camelCase, unlike the placeholder list.
            Assert.Equal((true, false, 0, 3, 2), ((bool)page["hasNext"]!, (bool)page["hasPrevious"]!, (int)page["currentPage"]!, (int)page["totalRecords"]!, (int)page["totalPages"]!));
            Assert.Equal(new[] { "Gamma", "Beta" }, page["policeTemplateList"]!.Select(t => (string)t["Name"]!));
            var gamma = page["policeTemplateList"]![0]!;
            // CreatedBy here is the creator's full name as a string, not a nested user object.
            Assert.Equal("Olga Owner", (string)gamma["CreatedBy"]!);
            TemplateFiles.AssertSigned((string?)gamma["FilePath"], $"police/{org.Id}/Gamma.pdf");
            page = (await List(1, 2))!;
            // Alpha, uploaded first, is alone on page 1 and shows the invited user's name as
            // UpdatedBy.
            Assert.Equal((false, true, "Alpha", "Sam police-updater"), ((bool)page["hasNext"]!, (bool)page["hasPrevious"]!, (string)page["policeTemplateList"]![0]!["Name"]!, (string)page["policeTemplateList"]![0]!["UpdatedBy"]!));

            // filterBy selects the field to search: 1 matches the template name, 2 the creator's
            // name, 3 the updater's name, each ignoring case.
            Assert.Equal("Beta", (string)(await List(0, 10, "BET", 1))!["policeTemplateList"]!.Single()["Name"]!);
            Assert.Equal(3, (int)(await List(0, 10, "owner", 2))!["totalRecords"]!);
            Assert.Equal("Alpha", (string)(await List(0, 10, "sam", 3))!["policeTemplateList"]!.Single()["Name"]!);
            // With filterBy 0 the query is not applied, so a query that matches nothing still
            // returns all three.
            Assert.Equal(3, (int)(await List(0, 10, "nobody", 0))!["totalRecords"]!);
            // The same query on the creator field matches nothing, and Page turns the resulting
            // 404 into null.
            Assert.Null(await List(0, 10, "nobody", 2));

            // fc/tc bound the creation date and fu/tu the update date. A window from two days back
            // to two days ahead holds all three.
            Assert.Equal(3, (int)(await List(0, 10, fc: day(-2), tc: day(2), fu: day(-2), tu: day(2)))!["totalRecords"]!);
            Assert.Null(await List(0, 10, fc: day(2), tc: day(3)));
            Assert.Null(await List(0, 10, fu: day(-4), tu: day(-2)));
            // An end date that does not parse leaves the creation filter off, so even a future
            // start date still returns all three.
            Assert.Equal(3, (int)(await List(0, 10, fc: day(2), tc: "not a date"))!["totalRecords"]!);
        }

        [Fact]
        public async Task Delete_takes_coordinates_and_reports_along_and_refuses_another_organisation()
        {
            var org = await _host.Organisation("police-delete@prms.test");
            var other = await _host.Organisation("police-delete-other@prms.test");
            var id = await Upload(org, "Doomed");
            var placeHolder = await _host.Db().PlaceHolders.AsNoTracking().FirstAsync(p => p.UserId == org.Id);
            Assert.Equal(200, (await Repo.UpdatePoliceTemplate(new UpdatePoliceTemplateDto { PoliceTemplateId = id, updateCoordinatesDtos = { TemplateFiles.Box(placeHolder.Id, 1) } }, org.Id)).StatusCode);
            // Two extracted objects give a report with two cases tied to this template, which the
            // delete must take along.
            var reportId = await TemplateFiles.Report(_host, id, org.Id, new { Name = "John" }, new { Name = "Jane" });

            Assert.Equal(404, (await Repo.GetTemplateById(id, other.Id)).StatusCode);
            var refused = await Repo.DeleteTemplateById(id, "whatever", other.Id);
            Assert.Equal((404, "Data not found."), (refused.StatusCode, refused.Title));
            Assert.True(await _host.Db().PoliceTemplates.AnyAsync(t => t.Id == id));

            var deleted = await Repo.DeleteTemplateById(id, "whatever", org.Id);
            Assert.Equal((200, "Deleted successfully."), (deleted.StatusCode, deleted.Title));
            // The delete returns the raw storage key, not a signed link.
            Assert.Equal($"police/{org.Id}/Doomed.pdf", ((DeletePoliceTemplateDto)deleted.Data!).FilePath);
            var db = _host.Db();
            // All four counts are zero: the template, its coordinates, the report made against it
            // and that report's cases.
            Assert.Equal((0, 0, 0, 0), (await db.PoliceTemplates.CountAsync(t => t.Id == id), await db.Coordinates.CountAsync(c => c.PoliceTemplateId == id), await db.Reports.CountAsync(r => r.Id == reportId), await db.Cases.CountAsync(c => c.ReportId == reportId)));
        }
    }
}
