/*
 * Uploads two reports with three cases for one organisation and a same-named report for another
 * organisation. It then qualifies and verifies one case. The test checks that the case search
 * returns only the organisation's cases and applies paging and each filter. Filters are passed as
 * strings, and empty ones apply no filter.
 */
using DataLayer.Dtos.SearchCaseDto;
using DataLayer.Repository.FileRepo;
using DataLayer.Repository.SearchCaseRepo;
using GarsaLia.Configurations;

namespace DataLayer.Tests
{
    public class SearchCaseRepoTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public SearchCaseRepoTests(TestHost host) => _host = host;

        [Fact]
        public async Task Cases_of_the_agency_are_paged_and_filtered_by_client_date_status_file_and_number()
        {
            var org = await _host.Organisation("search@prms.test");
            var template = await Files.PoliceTemplate(_host, org, "Springfield");
            var march = await Files.Upload(_host, org, template, "March crash", new DateTime(2024, 3, 10), "Ann Lee:1-2", "Bob Ray:3-4");
            await Files.Upload(_host, org, template, "May crash", new DateTime(2024, 5, 2), "Ann Cole:1-2");
            var other = await _host.Organisation("other-search@prms.test");
            // Same report name and date, but under another organisation; it must not show up in
            // any result.
            await Files.Upload(_host, other, await Files.PoliceTemplate(_host, other, "Springfield"), "March crash", new DateTime(2024, 3, 10), "Ann Hidden:1-2");
            // Cases sorts by client name, so index 1 of the March report is Bob Ray.
            var bob = (await Files.Cases(_host, march))[1].Id;
            await _host.Get<IFileRepo>().QualifyCase(bob, QualificationStatuses.Qualified, org.Id, "ok");
            await _host.Get<IFileRepo>().VerifyCase(bob, org.Id);
            var search = _host.Get<ISearchCaseRepo>();

            // Page 0 of size 2 over three cases: a next page, no previous page, 3 items, 2 pages.
            var page = await search.GetAllCases(org.Id, 0, 2, "", "", "", "", "", "", "");

            Assert.Equal((200, "Data found.", "True False 0 3 2"), (page.StatusCode, page.Title, Files.Paging(page)));
            var last = await search.GetAllCases(org.Id, 1, 2, "", "", "", "", "", "", "");
            Assert.Equal(("False True 1 3 2", 1), (Files.Paging(last), Files.Data(last)["result"]!.Count()));
            var names = new[] { page, last }.SelectMany(p => Files.Data(p)["result"]!.Select(c => (string)c["ClientName"]!)).ToList();
            // The case from the newer May report comes first, and the two pages together hold all
            // three cases once.
            Assert.Equal(("Ann Cole", 3), (names[0], names.Distinct().Count()));

            // Names are sorted, so these checks do not depend on the search order.
            async Task<IEnumerable<string>> Clients(string client = "", string from = "", string to = "", string qualification = "", string verification = "", string file = "", string caseNo = "") =>
                Files.Data(await search.GetAllCases(org.Id, 0, 10, client, from, to, qualification, verification, file, caseNo))["result"]!.Select(c => (string)c["ClientName"]!).Order();
            // The client, file and case-number filters match part of the value regardless of case.
            Assert.Equal(new[] { "Ann Cole", "Ann Lee" }, await Clients(client: "ann"));
            // A from and to date on the same day include that day's report.
            Assert.Equal(new[] { "Ann Cole" }, await Clients(from: "2024-05-02", to: "2024-05-02"));
            Assert.Equal(new[] { "Ann Cole", "Ann Lee", "Bob Ray" }, await Clients(from: "2024-03-10", to: "2024-06-01"));
            // Only Bob Ray was qualified and verified above.
            Assert.Equal(new[] { "Bob Ray" }, await Clients(qualification: "qualified", verification: "Verified"));
            Assert.Equal(new[] { "Ann Cole", "Ann Lee" }, await Clients(qualification: "UnQualified"));
            Assert.Equal(new[] { "Ann Lee", "Bob Ray" }, await Clients(file: "MARCH"));
            Assert.Equal(new[] { "Bob Ray" }, await Clients(caseNo: "march crash-3"));
            var result = Files.Data(await search.GetAllCases(org.Id, 0, 10, "Bob", "", "", "", "", "", ""))["result"]!.Single().ToObject<ViewAllSearchCasesDto>()!;
            Assert.Equal((march, "March crash", "3-4", new DateTime(2024, 3, 10)), (result.ReportId, result.FileName, result.Pages, result.AccidentDate));

            // An unknown qualification value gives 404 instead of being ignored.
            Assert.Equal((404, "Data not found."), Files.StatusAndTitle(await search.GetAllCases(org.Id, 0, 10, "", "", "", "bogus", "", "", "")));
            Assert.Equal(404, (await search.GetAllCases(org.Id, 5, 2, "", "", "", "", "", "", "")).StatusCode);
            // An id that belongs to no organisation ends in 500, not in an empty result.
            Assert.Equal(500, (await search.GetAllCases(Guid.NewGuid(), 0, 2, "", "", "", "", "", "", "")).StatusCode);
        }
    }
}
