/*
 * Tests the marketing library repository. The tests cover upload, lookup with a signed link, soft
 * delete, and the unpaged and paged lists with name, uploader and date filters. The Upload helper
 * puts a file into storage under a per-organisation key and then registers it, so every list entry
 * has a real object to sign. A second organisation's upload checks that lists show only the
 * caller's own files.
 */
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Repository.MarketingLbraryRepo;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace DataLayer.Tests
{
    public class MarketingLbraryRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public MarketingLbraryRepositoryTests(TestHost host) => _host = host;
        private IMarketingLbraryRepository Repo => _host.Get<IMarketingLbraryRepository>();

        private async Task<Guid> Upload(User org, string name)
        {
            // The object is stored before it is registered, so the key passed to the repository
            // points at an existing file.
            var key = await TemplateFiles.Put(_host, $"marketing/{org.Id}/{name}");
            var resp = await Repo.UploadMarketingLibraryTemplate(new CreateMarketingLibraryDto { FilePath = key }, org.Id, name);
            Assert.Equal(200, resp.StatusCode);
            return ((MarketingLibrary)resp.Data!).Id;
        }

        [Fact]
        public async Task Upload_read_signed_and_soft_delete()
        {
            var org = await _host.Organisation("marketing-crud@prms.test");
            Assert.Equal(org.Id, (await Repo.GetUserAsync(org.Id)).Id);
            var key = await TemplateFiles.Put(_host, "marketing/flyer.pdf");

            var uploaded = await Repo.UploadMarketingLibraryTemplate(new CreateMarketingLibraryDto { FilePath = key }, org.Id, "flyer.pdf");
            Assert.Equal((200, "Marketing library uploaded successfully."), (uploaded.StatusCode, uploaded.Title));
            var id = ((MarketingLibrary)uploaded.Data!).Id;
            var stored = await _host.Db().MarketingLibraries.AsNoTracking().SingleAsync(m => m.Id == id);
            // Both the owning user and the creator are set to the uploading organisation.
            Assert.Equal(("flyer.pdf", key, org.Id, org.Id, false), (stored.Name, stored.FilePath, stored.UserId, stored.CreatedById!.Value, stored.IsDeleted));

            var got = await Repo.GetMarketingLibraryById(id);
            Assert.Equal((200, "Data found.", "flyer.pdf"), (got.StatusCode, got.Title, ((MarketingLibrary)got.Data!).Name));
            // The stored row keeps the raw key, but GetMarketingLibraryById hands back FilePath as
            // a signed link.
            TemplateFiles.AssertSigned(((MarketingLibrary)got.Data!).FilePath, key);

            var deleted = await Repo.DeleteMarketingLibraryById(id);
            // Deletion returns the stored key, while the row is kept and only marked IsDeleted.
            Assert.Equal((200, "Deleted successfully.", key), (deleted.StatusCode, deleted.Title, ((DeleteMarketingLibraryDto)deleted.Data!).FilePath));
            Assert.True((await _host.Db().MarketingLibraries.AsNoTracking().SingleAsync(m => m.Id == id)).IsDeleted);
            // Once the only file is soft-deleted, both the unpaged and the paged list answer 404.
            Assert.Equal(404, (await Repo.GetAllMarketingLibrary(org.Id)).StatusCode);
            Assert.Equal(404, (await Repo.GetAllMarketingLibrary(org.Id, 0, 10, "", 0, null, null)).StatusCode);
            Assert.Equal(404, (await Repo.DeleteMarketingLibraryById(Guid.NewGuid())).StatusCode);
            Assert.Equal(404, (await Repo.GetMarketingLibraryById(Guid.NewGuid())).StatusCode);
        }

        [Fact]
        public async Task Lists_are_own_newest_first_paged_and_filtered_by_query_and_date()
        {
            var org = await _host.Organisation("marketing-list@prms.test");
            var other = await _host.Organisation("marketing-list-other@prms.test");
            foreach (var n in new[] { "alpha.pdf", "beta.pdf", "gamma.pdf" })
                await Upload(org, n);
            await Upload(other, "alpha-two.pdf");

            var all = await Repo.GetAllMarketingLibrary(org.Id);
            Assert.Equal((200, "Covert templates retrieved successfully."), (all.StatusCode, all.Title));
            var files = (List<MarketingLibrary>)all.Data!;
            // Newest first: the names come back in the reverse of upload order, and the other
            // organisation's file is absent.
            Assert.Equal(new[] { "gamma.pdf", "beta.pdf", "alpha.pdf" }, files.Select(f => f.Name));
            TemplateFiles.AssertSigned(files[2].FilePath, $"marketing/{org.Id}/alpha.pdf");

            // Builds local dates relative to today, in the yyyy-MM-dd format the repository's date
            // filters take.
            string day(int d) => DateTime.Now.AddDays(d).ToString("yyyy-MM-dd");
            // TemplateFiles.Page yields null for an answer with no page, as the unmatched queries
            // below show.
            Task<JToken?> List(int pageNo, int pageSize, string query = "", int filterBy = 0, string? from = null, string? to = null) =>
                TemplateFiles.Page(Repo.GetAllMarketingLibrary(org.Id, pageNo, pageSize, query, filterBy, from, to));

            var page = (await List(0, 2))!;
            Assert.Equal((true, false, 0, 3, 2), ((bool)page["HasNext"]!, (bool)page["HasPrevious"]!, (int)page["PageNo"]!, (int)page["TotalCount"]!, (int)page["TotalPages"]!));
            Assert.Equal(new[] { "gamma.pdf", "beta.pdf" }, page["Items"]!.Select(t => (string)t["Name"]!));
            TemplateFiles.AssertSigned((string?)page["Items"]![0]!["FilePath"], $"marketing/{org.Id}/gamma.pdf");
            page = (await List(1, 2))!;
            Assert.Equal((false, true, "alpha.pdf"), ((bool)page["HasNext"]!, (bool)page["HasPrevious"]!, (string)page["Items"]!.Single()["Name"]!));

            // filterBy 1 matches the name regardless of case: "BET" finds beta.pdf.
            Assert.Equal("beta.pdf", (string)(await List(0, 10, "BET", 1))!["Items"]!.Single()["Name"]!);
            // filterBy 2 matches the uploader, and "olga" finds all three of this organisation's
            // files.
            Assert.Equal(3, (int)(await List(0, 10, "olga", 2))!["TotalCount"]!);
            Assert.Null(await List(0, 10, "nobody", 2));
            // A window from two days ago to two days ahead includes today's uploads.
            Assert.Equal(3, (int)(await List(0, 10, from: day(-2), to: day(2)))!["TotalCount"]!);
            Assert.Null(await List(0, 10, from: day(2), to: day(3)));
        }
    }
}
