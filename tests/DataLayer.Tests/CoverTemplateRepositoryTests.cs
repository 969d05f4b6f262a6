/*
 * Exercises the cover template repository through the shared TestHost. Uploads record a file key,
 * name and owner. UpdateCoverTemplate adds or changes placeholder coordinates by coordinate id.
 * Reads return a signed file path together with the organisation's placeholders, and deletion is
 * soft. Listing is per organisation, newest first, paged and filterable. Cover letter views fill
 * each coordinate's value either from one case or from the case of a report that matches a
 * qualification type. Upload and PlaceHolder are shared setup steps, and each test makes its own
 * organisations so rows left by other tests in the fixture do not change its counts.
 */
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto;
using DataLayer.Repository.CoverTemplateRepo;
using DataLayer.Repository.FileRepo;
using DataLayer.Repository.PlaceHolderRepo;
using DataLayer.Repository.PoliceTemplateRepo;
using GarsaLia.Configurations;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;
using DataLayer.Utils;
using Newtonsoft.Json.Linq;

namespace DataLayer.Tests
{
    public class CoverTemplateRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public CoverTemplateRepositoryTests(TestHost host) => _host = host;
        /// <summary>
        /// Resolved from the host on every access rather than held in a field.
        /// </summary>
        private ICoverTemplateRepository Repo => _host.Get<ICoverTemplateRepository>();

        /// <summary>
        /// Stores a file under cover/{organisation id}/{name} and records it as that organisation's
        /// template, failing the calling test unless the upload answers 200; the signed-path checks
        /// later compare against this key layout.
        /// </summary>
        private async Task<Guid> Upload(User org, string name)
        {
            var key = await TemplateFiles.Put(_host, $"cover/{org.Id}/{name}");
            var resp = await Repo.UploadCoverTemplate(new CreateCoverTemplateDto { FilePath = key }, org.Id, name);
            Assert.Equal(200, resp.StatusCode);
            return ((CoverTemplate)resp.Data!).Id;
        }

        /// <summary>
        /// SingleAsync throws unless exactly one placeholder of that name belongs to the
        /// organisation; the tests rely on "Name" already existing for a new organisation, since
        /// this class never creates it.
        /// </summary>
        private async Task<Guid> PlaceHolder(User org, string name) =>
            (await _host.Db().PlaceHolders.AsNoTracking().SingleAsync(p => p.UserId == org.Id && p.Name == name)).Id;

        [Fact]
        public async Task Upload_read_coordinates_added_changed_removed_then_soft_delete()
        {
            var org = await _host.Organisation("cover-crud@prms.test");
            // GetUserAsync finds the organisation by its own id.
            Assert.Equal(org.Id, (await Repo.GetUserAsync(org.Id))!.Id);
            var key = await TemplateFiles.Put(_host, "cover/letter.pdf");

            var uploaded = await Repo.UploadCoverTemplate(new CreateCoverTemplateDto { FilePath = key }, org.Id, "letter.pdf");
            Assert.Equal((200, "Cover template uploaded successfully."), (uploaded.StatusCode, uploaded.Title));
            var id = ((CoverTemplate)uploaded.Data!).Id;
            // AsNoTracking returns the row as stored rather than an entity tracked earlier in the
            // test.
            var stored = await _host.Db().CoverTempates.AsNoTracking().SingleAsync(t => t.Id == id);
            // The uploader is recorded both as owner and as creator, and a new template starts out
            // not deleted.
            Assert.Equal(("letter.pdf", key, org.Id, org.Id, false), (stored.Name, stored.FilePath, stored.UserId, stored.CreatedById!.Value, stored.IsDeleted));

            // Box builds a coordinate for the placeholder with X1 of 5, as the later check on the
            // stored row shows; its Id becomes the stored coordinate's id.
            var box = TemplateFiles.Box(await PlaceHolder(org, "Name"), 5);
            var added = await Repo.UpdateCoverTemplate(new UpdateCoverTemplateDto { CoverTemplateId = id, updateCoordinatesDtos = { box } }, org.Id);
            Assert.Equal((200, "Coordinates updated successfully."), (added.StatusCode, added.Title));
            // Sending the same box again with a new Y1 changes the existing row; the SingleAsync
            // below would throw if a second coordinate had been added.
            box.Y1 = 70;
            Assert.Equal(200, (await Repo.UpdateCoverTemplate(new UpdateCoverTemplateDto { CoverTemplateId = id, updateCoordinatesDtos = { box } }, org.Id)).StatusCode);
            var coordinate = await _host.Db().Coordinates.AsNoTracking().SingleAsync(c => c.CoverTemplateId == id);
            Assert.Equal((box.Id, 5d, 70d, (Guid?)null), (coordinate.Id, coordinate.X1, coordinate.Y1, coordinate.PoliceTemplateId));
            // The update records its caller as UpdatedById.
            Assert.Equal(org.Id, (await _host.Db().CoverTempates.AsNoTracking().SingleAsync(t => t.Id == id)).UpdatedById);

            var got = await Repo.GetCoverTemplateById(id, org.Id);
            Assert.Equal((200, "Data found."), (got.StatusCode, got.Title));
            var view = TestHost.Json(got.Data);
            // FilePath in the view is a signed form of the key, not the raw key.
            TemplateFiles.AssertSigned((string?)view["FilePath"], key);
            // Both of the organisation's placeholders are listed, including "Case No", which has
            // no coordinates on this template.
            Assert.Equal(new[] { "Case No", "Name" }, view["PlaceHolders"]!.Select(p => (string)p["Name"]!).OrderBy(n => n));
            // Each listed placeholder carries its own Coordinates object, which names its
            // placeholder.
            var nameBox = view["PlaceHolders"]!.Single(p => (string)p["Name"]! == "Name")["Coordinates"]!;
            Assert.Equal((box.Id, 70d, "Name"), ((Guid)nameBox["Id"]!, (double)nameBox["Y1"]!, (string)nameBox["PlaceholderName"]!));

            // The call takes the coordinate's id (box.Id); deleting it a second time answers 404
            // because the row is gone.
            var removed = await Repo.DeleteCoordinatesForPlaceHolder(box.Id);
            Assert.Equal((200, "Coordianates removed successfully."), (removed.StatusCode, removed.Title));
            Assert.Equal(404, (await Repo.DeleteCoordinatesForPlaceHolder(box.Id)).StatusCode);
            // An update with an empty coordinate list is refused with 409 rather than treated as a
            // no-op.
            var empty = await Repo.UpdateCoverTemplate(new UpdateCoverTemplateDto { CoverTemplateId = id }, org.Id);
            Assert.Equal((409, "Invalid coordinates! Please make sure you have proper coordinates."), (empty.StatusCode, empty.Title));

            // Deletion only sets IsDeleted, so the row stays; listing then answers 404 because the
            // organisation's only template is left out.
            var deleted = await Repo.DeleteCoverTemplateById(id);
            Assert.Equal((200, "Deleted successfully."), (deleted.StatusCode, deleted.Title));
            Assert.True((await _host.Db().CoverTempates.AsNoTracking().SingleAsync(t => t.Id == id)).IsDeleted);
            Assert.Equal(404, (await Repo.GetAllCoverTemplates(org.Id, 0, 10, null, 0, null, null, null, null)).StatusCode);
            Assert.Equal(404, (await Repo.DeleteCoverTemplateById(Guid.NewGuid())).StatusCode);
            Assert.Equal(404, (await Repo.GetCoverTemplateById(Guid.NewGuid(), org.Id)).StatusCode);
        }

        [Fact]
        public async Task List_is_own_newest_first_paged_and_filtered_by_query_and_dates()
        {
            var org = await _host.Organisation("cover-list@prms.test");
            // Templates of this second organisation must never show up in the first one's list.
            var other = await _host.Organisation("cover-list-other@prms.test");
            var alpha = await Upload(org, "alpha.pdf");
            await Upload(org, "beta.pdf");
            await Upload(org, "gamma.pdf");
            await Upload(other, "alpha-two.pdf");
            // A different organisation updates alpha, making alpha the only template with an
            // updater; filter 3 below relies on this.
            var updater = await _host.Organisation("cover-updater@prms.test");
            Assert.Equal(200, (await Repo.UpdateCoverTemplate(new UpdateCoverTemplateDto { CoverTemplateId = alpha, updateCoordinatesDtos = { TemplateFiles.Box(await PlaceHolder(org, "Name"), 1) } }, updater.Id)).StatusCode);

            // Local date offset by d days, as a yyyy-MM-dd string.
            string day(int d) => DateTime.Now.AddDays(d).ToString("yyyy-MM-dd");
            // Pages and filters the first organisation's list. TemplateFiles.Page gives the page
            // as JSON, or null when nothing is found, as the no-match cases show. The four date
            // strings pass straight through.
            Task<JToken?> List(int pageNo, int pageSize, string? query = null, int filterBy = 0, string? fc = null, string? tc = null, string? fu = null, string? tu = null) =>
                TemplateFiles.Page(Repo.GetAllCoverTemplates(org.Id, pageNo, pageSize, query, filterBy, fc, tc, fu, tu));

            // Page numbers start at 0. Three templates in pages of 2 give totalPages 2, so page 0
            // has a next page but no previous one, and holds the two newest, gamma then beta.
            var page = (await List(0, 2))!;
            Assert.Equal((true, false, 0, 3, 2), ((bool)page["hasNext"]!, (bool)page["hasPrevious"]!, (int)page["pageNo"]!, (int)page["totalCount"]!, (int)page["totalPages"]!));
            Assert.Equal(new[] { "gamma.pdf", "beta.pdf" }, page["message"]!.Select(t => (string)t["Name"]!));
            Assert.Equal("Olga Owner", (string)page["message"]![0]!["CreatedBy"]!);
            TemplateFiles.AssertSigned((string?)page["message"]![0]!["FilePath"], $"cover/{org.Id}/gamma.pdf");
            // Page 1 holds only the oldest template, alpha, and has nothing after it.
            page = (await List(1, 2))!;
            Assert.Equal((false, true, "alpha.pdf", "Olga Owner"), ((bool)page["hasNext"]!, (bool)page["hasPrevious"]!, (string)page["message"]![0]!["Name"]!, (string)page["message"]![0]!["UpdatedBy"]!));

            // Filter 1 matches the file name regardless of case, so "BET" finds beta.pdf alone.
            Assert.Equal("beta.pdf", (string)(await List(0, 10, "BET", 1))!["message"]!.Single()["Name"]!);
            // Filter 2 matches on the creator side, and "owner" matches all three templates.
            Assert.Equal(3, (int)(await List(0, 10, "owner", 2))!["totalCount"]!);
            // Filter 3 returns only alpha, the one template that has an updater.
            Assert.Equal("alpha.pdf", (string)(await List(0, 10, "olga", 3))!["message"]!.Single()["Name"]!);
            Assert.Null(await List(0, 10, "nobody", 1));

            // A window from two days back to two days ahead on every date bound keeps all three
            // templates.
            Assert.Equal(3, (int)(await List(0, 10, fc: day(-2), tc: day(2), fu: day(-2), tu: day(2)))!["totalCount"]!);
            // A window lying wholly in the future finds nothing, so Page yields null.
            Assert.Null(await List(0, 10, fc: day(2), tc: day(3)));
            // Nothing falls in a window that ends two days ago.
            Assert.Null(await List(0, 10, fu: day(-4), tu: day(-2)));
        }

        [Fact]
        public async Task Cover_letter_values_come_from_the_case_or_the_reports_case_of_the_report_type()
        {
            var org = await _host.Organisation("cover-letter@prms.test");
            // Plate is a new placeholder, while Name is one the organisation already has.
            var plate = (PlaceHolder)(await _host.Get<IPlaceHolderRepository>().CreatePlaceHolder(new CreatePlaceHolderDto { UserId = org.Id, Name = "Plate" })).Data!;
            var name = await PlaceHolder(org, "Name");
            var police = (PoliceTemplate)(await _host.Get<IPoliceTemplateRepository>().UploadPoliceTemplate(new CreatePoliceTemplateDto { Name = "Form", FilePath = await TemplateFiles.Put(_host, "police/letter-form.pdf") }, org.Id, "form.pdf")).Data!;
            // Only Name gets a box on the police template, with a box height of 12; Plate gets
            // none, and Values checks this through PoliceTmplateCoordinate.
            Assert.Equal(200, (await _host.Get<IPoliceTemplateRepository>().UpdatePoliceTemplate(new UpdatePoliceTemplateDto { PoliceTemplateId = police.Id, updateCoordinatesDtos = { TemplateFiles.Box(name, 1, boxHeight: 12) } }, org.Id)).StatusCode);
            var cover = await Upload(org, "letter.pdf");
            // The cover template places Name at X1 1 and Plate at X1 200.
            Assert.Equal(200, (await Repo.UpdateCoverTemplate(new UpdateCoverTemplateDto { CoverTemplateId = cover, updateCoordinatesDtos = { TemplateFiles.Box(name, 1), TemplateFiles.Box(plate.Id, 200) } }, org.Id)).StatusCode);

            // Each anonymous object gives one case's extracted values, keyed by placeholder name.
            var reportId = await TemplateFiles.Report(_host, police.Id, org.Id,
                new { Name = "Quinn Qualified", Plate = "Q-1" }, new { Name = "Sam Standby", Plate = "S-2" }, new { Name = "Una Unqualified", Plate = "U-3" });
            // The expected values rely on CaseNo order matching the order of the three value
            // objects.
            var cases = await _host.Db().Cases.AsNoTracking().Where(c => c.ReportId == reportId).OrderBy(c => c.CaseNo).ToListAsync();
            // The first case becomes qualified and the second stand-by. The third gets no update,
            // yet it is the one the "unqualified" report type selects below.
            foreach (var (c, status) in new[] { (cases[0], QualificationStatuses.Qualified), (cases[1], QualificationStatuses.StandBy) })
                Assert.Equal(200, (await _host.Get<IFileRepo>().UpdateQualification(c.Id, new UpdateQualificationDto { status = status, Message = "checked" }, org.Id)).StatusCode);

            // The cover letter call takes no user id, so the organisation is signed in first.
            _host.SignIn(org);
            async Task<ResponseType> Letter(string type, string? reportType = null, Guid? caseId = null, Guid? templateId = null) =>
                await Repo.GetCoverTemplateByIdWithCaseDetails(new CoverLetterViewDto { TemplateId = templateId ?? cover, Type = type, CaseId = caseId, ReportId = reportId, ReportType = reportType });
            // Checks the shape shared by every successful letter, then joins the Name and Plate
            // coordinate values and the Name placeholder's value into one string, so each scenario
            // compares as three values at once.
            string Values(ResponseType r)
            {
                Assert.Equal((200, "Cover letter details fetched successfully."), (r.StatusCode, r.Title));
                var view = TestHost.Json(r.Data);
                var byName = view["PlaceHolders"]!.Single(p => (string)p["Name"]! == "Name")["Coordinates"]!;
                var coords = view["Coordinates"]!.OrderBy(c => (string)c["PlaceholderName"]!).ToList();
                Assert.Equal(new[] { "Name", "Plate" }, coords.Select(c => (string)c["PlaceholderName"]!));
                // The Name coordinate carries the police template's box height of 12, while
                // Plate's police coordinate is a JSON null.
                Assert.Equal((12d, JTokenType.Null), ((double)coords[0]["PoliceTmplateCoordinate"]!["BoxHeight"]!, coords[1]["PoliceTmplateCoordinate"]!.Type));
                TemplateFiles.AssertSigned((string?)view["FilePath"], $"cover/{org.Id}/letter.pdf");
                return $"{coords[0]["Value"]} {coords[1]["Value"]} {byName["Value"]}";
            }

            // Type "case" reads the case given by CaseId. Type "report" picks the report's case
            // with the matching qualification, and the report type matches regardless of case, as
            // "Qualified" and "standby" show.
            Assert.Equal("Sam Standby S-2 Sam Standby", Values(await Letter("case", caseId: cases[1].Id)));
            Assert.Equal("Quinn Qualified Q-1 Quinn Qualified", Values(await Letter("report", "Qualified")));
            Assert.Equal("Sam Standby S-2 Sam Standby", Values(await Letter("report", "standby")));
            Assert.Equal("Una Unqualified U-3 Una Unqualified", Values(await Letter("report", "unqualified")));

            // An unknown or missing report type answers 400; an unknown case, or an unknown
            // template with a real case, answers 404.
            var badType = "Please provide valid report type while processing cover letter.";
            foreach (var (resp, status, title) in new[]
            {
                (await Letter("report", "bogus"), 400, badType),
                (await Letter("report"), 400, badType),
                (await Letter("case", caseId: Guid.NewGuid()), 404, "No case found against the provided id."),
                (await Letter("case", caseId: cases[0].Id, templateId: Guid.NewGuid()), 404, "No template found against the provided id."),
            })
                Assert.Equal((status, title), (resp.StatusCode, resp.Title));
        }
    }
}
