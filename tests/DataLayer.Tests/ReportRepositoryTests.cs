/*
 * The Files helper builds the data the report tests need through the same repositories the
 * application uses. It stores a file, uploads a police, cover or marketing template, and creates
 * placeholders with their boxes. It also uploads reports after their files are stored.
 * ReportRepositoryTests then check three things: that an upload saves the report with its cases,
 * that a template's coordinates come with their placeholders, and that a report can be flagged,
 * unflagged and cancelled. Each test makes its own organisation under its own email.
 */
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos;
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto;
using DataLayer.Dtos.ReportDto;
using DataLayer.Dtos.ReportDto.UploadReportDtos;
using DataLayer.Repository.CoverTemplateRepo;
using DataLayer.Repository.MarketingLbraryRepo;
using DataLayer.Repository.PlaceHolderRepo;
using DataLayer.Repository.PoliceTemplateRepo;
using DataLayer.Repository.ReportRepo;
using DataLayer.Utils;
using DataLayer.Utils.CustomIFormFile;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Configurations;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace DataLayer.Tests
{
    /// <summary>The data the report, file and case jobs read, made through the jobs that make it.</summary>
    internal static class Files
    {
        /// <summary>
        /// Pairs status and title so one assertion checks both.
        /// </summary>
        public static (int, string?) StatusAndTitle(ResponseType r) => (r.StatusCode, r.Title);
        /// <summary>
        /// Goes through TestHost.Json so the response data, whatever its type, can be read by
        /// property name.
        /// </summary>
        public static JToken Data(ResponseType r) => TestHost.Json(r.Data);
        /// <summary>The paging figures of a page, in order: has next, has previous, page, items, pages.</summary>
        public static string Paging(ResponseType r) => string.Join(" ", ((JObject)Data(r)).Properties().Select(p => p.Value).OfType<JValue>());

        /// <summary>A police template of the organisation with one box per placeholder.</summary>
        public static async Task<Guid> PoliceTemplate(TestHost host, User org, string town, params string[] placeholders)
        {
            var repo = host.Get<IPoliceTemplateRepository>();
            // The file is stored first so the template points at a path that holds a file. The
            // upload response's Data is cast to the saved entity to read its id.
            var id = ((PoliceTemplate)(await repo.UploadPoliceTemplate(new CreatePoliceTemplateDto { Name = town, FilePath = await TemplateFiles.Put(host, $"templates/{town}.pdf") }, org.Id, town + ".pdf")).Data!).Id;
            // Without placeholders the template gets no coordinates, and the conflict case in the
            // coordinates test relies on that.
            if (placeholders.Length > 0)
                Assert.Equal(200, (await repo.UpdatePoliceTemplate(new UpdatePoliceTemplateDto { PoliceTemplateId = id, updateCoordinatesDtos = await Boxes(host, org, placeholders) }, org.Id)).StatusCode);
            return id;
        }

        /// <summary>
        /// Same steps as PoliceTemplate for a cover template, stored under covers/ with the name
        /// used as the file name.
        /// </summary>
        public static async Task<Guid> CoverTemplate(TestHost host, User org, string name, params string[] placeholders)
        {
            var repo = host.Get<ICoverTemplateRepository>();
            var id = ((CoverTemplate)(await repo.UploadCoverTemplate(new CreateCoverTemplateDto { FilePath = await TemplateFiles.Put(host, $"covers/{name}") }, org.Id, name)).Data!).Id;
            if (placeholders.Length > 0)
                Assert.Equal(200, (await repo.UpdateCoverTemplate(new UpdateCoverTemplateDto { CoverTemplateId = id, updateCoordinatesDtos = await Boxes(host, org, placeholders) }, org.Id)).StatusCode);
            return id;
        }

        /// <summary>
        /// Stores the file and uploads it as a marketing library entry, returning its id; no
        /// placeholders apply here.
        /// </summary>
        public static async Task<Guid> Marketing(TestHost host, User org, string name) =>
            ((MarketingLibrary)(await host.Get<IMarketingLbraryRepository>().UploadMarketingLibraryTemplate(new CreateMarketingLibraryDto { FilePath = await TemplateFiles.Put(host, $"marketing/{name}") }, org.Id, name)).Data!).Id;

        private static async Task<List<UpdateCoordinatesDto>> Boxes(TestHost host, User org, string[] placeholders)
        {
            var boxes = new List<UpdateCoordinatesDto>();
            foreach (var name in placeholders)
            {
                // Each placeholder is created for the organisation before its box, because the box
                // refers to it by id.
                var created = await host.Get<IPlaceHolderRepository>().CreatePlaceHolder(new CreatePlaceHolderDto { UserId = org.Id, Name = name });
                // Y1 is 20 times the number of boxes already made, so the boxes sit at 0, 20, 40
                // and so on. Sorting by Y1 gives back the order of the names.
                boxes.Add(new UpdateCoordinatesDto { PlaceHolderId = ((PlaceHolder)created.Data!).Id, X1 = 10, Y1 = 20 * boxes.Count, X2 = 200, PageNo = 1 });
            }
            return boxes;
        }

        /// <summary>A report of 1.5 MB as the web layer hands it on, its cases ("client:pages") split and extracted.</summary>
        public static UploadReportDto Report(string name, DateTime date, Guid templateId, params string[] cases) => new()
        {
            Report = new CustomFormFile(new MemoryStream(new byte[1572864]), name + ".pdf", "application/pdf"),
            ReportName = name, FilePath = $"reports/{name}.pdf", ReportDate = date,
            TotalPages = cases.Length * 2, TotalCases = cases.Length, PoliceTemplateId = templateId,
            uploadCaseDtos = cases.Select(c => c.Split(':')).Select(c => new UploadCaseDto
            {
                ClientName = c[0], Pages = c[1], CaseName = $"{name} {c[0]}", FilePath = $"cases/{name}-{c[0]}.pdf", CaseNo = $"{name}-{c[1]}",
                extracteddata = new JObject { ["Name"] = c[0], ["Case No"] = $"{name}-{c[1]}", ["Town"] = name },
            }).ToList(),
        };

        /// <summary>
        /// Stores every case file and then the report file before uploading, then reads the new id
        /// from the response's reportid field.
        /// </summary>
        public static async Task<Guid> Upload(TestHost host, User org, Guid templateId, string name, DateTime date, params string[] cases)
        {
            var dto = Report(name, date, templateId, cases);
            foreach (var path in dto.uploadCaseDtos.Select(c => c.FilePath).Append(dto.FilePath)) await TemplateFiles.Put(host, path);
            return (Guid)Data(await host.Get<IReportRepository>().UploadReport(dto, org.Id))["reportid"]!;
        }

        /// <summary>
        /// A no-tracking read ordered by client name, so callers can index the cases by
        /// alphabetical client.
        /// </summary>
        public static async Task<List<Case>> Cases(TestHost host, Guid reportId) =>
            await host.Db().Cases.AsNoTracking().Where(c => c.ReportId == reportId).OrderBy(c => c.ClientName).ToListAsync();
    }

    public class ReportRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public ReportRepositoryTests(TestHost host) => _host = host;

        [Fact]
        public async Task Upload_saves_the_report_with_its_cases_and_their_extracted_data()
        {
            var org = await _host.Organisation("upload@prms.test");
            var template = await Files.PoliceTemplate(_host, org, "Springfield");
            // The DTO is kept so it can be sent again below with its cases removed.
            var dto = Files.Report("Crash 12", new DateTime(2024, 3, 5), template, "Ann:1-2", "Bob:3-4");

            var resp = await _host.Get<IReportRepository>().UploadReport(dto, org.Id);

            Assert.Equal((200, "File successfully uploaded."), Files.StatusAndTitle(resp));
            var data = Files.Data(resp);
            // Two cases at two pages each give 4 pages.
            Assert.Equal((4, 2, dto.ReportDate), ((int)data["TotalPages"]!, (int)data["TotalCases"]!, (DateTime)data["Reportdate"]!));
            var report = await _host.Db().Reports.AsNoTracking().SingleAsync(r => r.Id == (Guid)data["reportid"]!);
            // FileSize 1.5 follows from the 1.5 MB buffer, and both cases count as extracted
            // automatically.
            Assert.Equal(("Crash 12", "reports/Crash 12.pdf", 1.5, 2, 0, template), (report.Name, report.FilePath, report.FileSize, report.ExtractedAutomatically, report.ExtractedManually, report.PoliceTemplateId));
            var cases = await Files.Cases(_host, report.Id);
            Assert.Equal(("Ann", "1-2", "Crash 12-1-2", "cases/Crash 12-Ann.pdf", "Crash 12 Ann"), (cases[0].ClientName, cases[0].Pages, cases[0].CaseNo, cases[0].FilePath, cases[0].CaseName));
            // Extracted data is stored as a JSON string and parsed back here.
            Assert.Equal(("Bob", CaseExtractionMethod.Automatic), ((string)JObject.Parse(cases[1].ExtractedData!)["Name"]!, cases[1].CaseExtractionMethod!.Value));

            // With no case list the upload fails with 500. As the next check shows, it saves no
            // report under the new name.
            dto.uploadCaseDtos = null!;
            dto.ReportName = "No cases";
            Assert.Equal(500, (await _host.Get<IReportRepository>().UploadReport(dto, org.Id)).StatusCode);
            Assert.False(await _host.Db().Reports.AnyAsync(r => r.Name == "No cases"));
        }

        [Fact]
        public async Task Coordinates_of_a_template_come_with_their_placeholders_and_none_is_a_conflict()
        {
            var org = await _host.Organisation("coords@prms.test");
            // Two placeholders give two boxes, at Y1 0 and 20.
            var boxed = await Files.PoliceTemplate(_host, org, "Ogdenville", "Driver", "Plate");

            var resp = await _host.Get<IReportRepository>().GetCoordinatesForTemplate(boxed);

            Assert.Equal((200, "Data found."), Files.StatusAndTitle(resp));
            // Sorting by Y1 puts Driver, made first, before Plate.
            var coordinates = ((List<Coordinate>)resp.Data!).OrderBy(c => c.Y1).ToList();
            Assert.Equal(new[] { "Driver", "Plate" }, coordinates.Select(c => c.PlaceHolder!.Name));
            Assert.All(coordinates, c => Assert.Equal((boxed, 1, 200d), (c.PoliceTemplateId!.Value, c.PageNo, c.X2)));
            // A template uploaded without placeholders has no coordinates, which the repository
            // answers with 409.
            var none = await _host.Get<IReportRepository>().GetCoordinatesForTemplate(await Files.PoliceTemplate(_host, org, "North Haverbrook"));
            Assert.Equal((409, "Please ensure that you have accurate coordinates within your template."), Files.StatusAndTitle(none));
        }

        [Fact]
        public async Task Avoid_flags_and_unflags_a_report_and_cancel_deletes_it_with_its_cases()
        {
            var org = await _host.Organisation("avoid@prms.test");
            var report = await Files.Upload(_host, org, await Files.PoliceTemplate(_host, org, "Capital City"), "Pileup", new DateTime(2024, 1, 9), "Cy:1-3", "Di:4-5");
            var reports = _host.Get<IReportRepository>();
            // Reads through a fresh no-tracking query, so each check sees what was saved rather
            // than an entity tracked earlier.
            async Task<Report> Stored() => await _host.Db().Reports.AsNoTracking().SingleAsync(r => r.Id == report);

            var avoided = await reports.Avoid(new AvoidReportDto { ReportId = report, IsAvoided = true, Message = "Duplicate upload" }, org.Id);

            Assert.Equal((200, "Report Cancelled successfully."), Files.StatusAndTitle(avoided));
            var stored = await Stored();
            Assert.Equal((true, "Duplicate upload", org.Id), (stored.IsAvoided, stored.AvoidMessage, stored.AvoidedById));
            // AvoidAt is compared with UTC now, so it is expected in UTC and within the last
            // minute.
            Assert.InRange(stored.AvoidAt, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // Unflagging clears the message as well as the flag.
            Assert.Equal(200, (await reports.Avoid(new AvoidReportDto { ReportId = report, IsAvoided = false }, org.Id)).StatusCode);
            Assert.Equal((false, null), ((await Stored()).IsAvoided, (await Stored()).AvoidMessage));
            // An id with no report gives 404.
            Assert.Equal((404, "Report not found."), Files.StatusAndTitle(await reports.Avoid(new AvoidReportDto { ReportId = Guid.NewGuid() }, org.Id)));

            // Cancel deletes the report and its cases, so a second cancel of the same id finds
            // nothing and gives 404.
            var cancelled = await _host.Get<IReportRepository>().Cancel(report);

            Assert.Equal((200, "Report cancelled successfully."), Files.StatusAndTitle(cancelled));
            Assert.False(await _host.Db().Reports.AnyAsync(r => r.Id == report));
            Assert.Empty(await Files.Cases(_host, report));
            Assert.Equal((404, "Report not found."), Files.StatusAndTitle(await _host.Get<IReportRepository>().Cancel(report)));
        }
    }
}
