/*
 * Drives the placeholder repository through its lifecycle against the host's database. Each step
 * checks the ResponseType status code and title, then re-reads rows with AsNoTracking so the
 * asserts see what was saved rather than tracked entity state. Each test makes its own
 * organisation through TestHost.Organisation, which already seeds default placeholders such as
 * "Name". Those defaults are locked against rename and removal, yet they count toward list totals.
 * Listing is scoped to one user, newest first, with a zero-based page number and a
 * case-insensitive name filter.
 */
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Repository.PlaceHolderRepo;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class PlaceHolderRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public PlaceHolderRepositoryTests(TestHost host) => _host = host;
        /// <summary>
        /// Resolved from the host on every access rather than kept in a field.
        /// </summary>
        private IPlaceHolderRepository Repo => _host.Get<IPlaceHolderRepository>();

        [Fact]
        public async Task A_placeholder_is_created_read_renamed_and_removed()
        {
            var org = await _host.Organisation("ph-crud@prms.test");
            Assert.Equal("ph-crud@prms.test", (await Repo.GetUserAsync(org.Id)).Email);

            var created = await Repo.CreatePlaceHolder(new CreatePlaceHolderDto { UserId = org.Id, Name = "Plate No" });
            Assert.Equal((200, "Placeholder created."), (created.StatusCode, created.Title));
            // Data is an untyped object; on create it holds the saved PlaceHolder entity, whose Id
            // the later calls use.
            var id = ((PlaceHolder)created.Data!).Id;
            var stored = await _host.Db().PlaceHolders.AsNoTracking().SingleAsync(p => p.Id == id);
            // The creator is recorded both as owner and as CreatedById, and a placeholder made
            // through the repository is not flagged default.
            Assert.Equal(("Plate No", org.Id, org.Id, false), (stored.Name, stored.UserId, stored.CreatedById!.Value, stored.IsDefault));

            var got = await Repo.GetPlaceHolder(org.Id, id);
            Assert.Equal((200, "Plate No"), (got.StatusCode, ((PlaceHolder)got.Data!).Name));

            var updated = await Repo.UpdatePlaceHolderById(new UpdatePlaceHolderDto { Id = id, Name = "Plate" });
            Assert.Equal((200, "Placeholder updated successfully.", "Plate"), (updated.StatusCode, updated.Title, ((PlaceHolder)updated.Data!).Name));
            Assert.Equal("Plate", (await _host.Db().PlaceHolders.AsNoTracking().SingleAsync(p => p.Id == id)).Name);

            var deleted = await Repo.DeletePlaceHolderById(id);
            Assert.Equal((200, "Placeholder removed successfully."), (deleted.StatusCode, deleted.Title));
            Assert.False(await _host.Db().PlaceHolders.AnyAsync(p => p.Id == id));
            // After removal, delete, update and get all answer 404 for the same id.
            Assert.Equal(404, (await Repo.DeletePlaceHolderById(id)).StatusCode);
            Assert.Equal(404, (await Repo.UpdatePlaceHolderById(new UpdatePlaceHolderDto { Id = id, Name = "x" })).StatusCode);
            Assert.Equal(404, (await Repo.GetPlaceHolder(org.Id, id)).StatusCode);
        }

        [Fact]
        public async Task Default_placeholders_can_be_neither_renamed_nor_removed()
        {
            var org = await _host.Organisation("ph-default@prms.test");
            // Seeded by Organisation. SingleAsync also proves there is exactly one "Name"
            // placeholder for this user.
            var name = await _host.Db().PlaceHolders.AsNoTracking().SingleAsync(p => p.UserId == org.Id && p.Name == "Name");
            Assert.True(name.IsDefault);

            var update = await Repo.UpdatePlaceHolderById(new UpdatePlaceHolderDto { Id = name.Id, Name = "Full name" });
            Assert.Equal((403, "Default placeholder cannot be updated."), (update.StatusCode, update.Title));
            var delete = await Repo.DeletePlaceHolderById(name.Id);
            Assert.Equal((409, "Cannot delete the default placeholders."), (delete.StatusCode, delete.Title));
            // Re-read to prove the refused update left the stored name unchanged.
            Assert.Equal("Name", (await _host.Db().PlaceHolders.AsNoTracking().SingleAsync(p => p.Id == name.Id)).Name);
        }

        [Fact]
        public async Task List_is_own_newest_first_paged_and_filtered_by_name()
        {
            var org = await _host.Organisation("ph-list@prms.test");
            var other = await _host.Organisation("ph-other@prms.test");
            foreach (var n in new[] { "Plate A", "Driver", "Plate B" })
                Assert.Equal(200, (await Repo.CreatePlaceHolder(new CreatePlaceHolderDto { UserId = org.Id, Name = n })).StatusCode);
            // A second organisation's placeholder whose name also contains "Plate", used to prove
            // lists never cross users.
            Assert.Equal(200, (await Repo.CreatePlaceHolder(new CreatePlaceHolderDto { UserId = other.Id, Name = "Plate C" })).StatusCode);

            var page = await Repo.GetAllPlaceHolders(org.Id, 0, 2, null);
            Assert.Equal((200, "Placeholders retrieved successfully."), (page.StatusCode, page.Title));
            var data = TestHost.Json(page.Data);
            // TotalCount 5 is the three placeholders made here plus the two seeded defaults. With
            // page size 2 that is ceil(5/2) = 3 pages, and page 0 has a next page but no previous
            // one.
            Assert.Equal((true, false, 0, 5, 3), ((bool)data["HasNext"]!, (bool)data["HasPrevious"]!, (int)data["PageNo"]!, (int)data["TotalCount"]!, (int)data["TotalPages"]!));
            // Newest first: "Plate B" was made last and "Driver" just before it, while the older
            // seeded defaults fall to later pages.
            Assert.Equal(new[] { "Plate B", "Driver" }, data["Items"]!.Select(i => (string)i["Name"]!));
            Assert.Equal("ph-list@prms.test", (string)data["Items"]![0]!["CreatedBy"]!["Email"]!);

            // "PLATE" matches "Plate A" and "Plate B" despite the case, giving 2 records and, at
            // one per page, 2 pages. Page 1 holds the older one, "Plate A".
            data = TestHost.Json((await Repo.GetAllPlaceHolders(org.Id, 1, 1, "PLATE")).Data);
            Assert.Equal((false, true, 1, 2, 2), ((bool)data["HasNext"]!, (bool)data["HasPrevious"]!, (int)data["PageNo"]!, (int)data["TotalCount"]!, (int)data["TotalPages"]!));
            Assert.Equal("Plate A", (string)data["Items"]!.Single()["Name"]!);

            // "Plate C" exists only for the other organisation, so the filtered list is empty and
            // answers 404 rather than an empty page.
            var none = await Repo.GetAllPlaceHolders(org.Id, 0, 10, "Plate C");
            Assert.Equal((404, "No placeholders found."), (none.StatusCode, none.Title));
        }
    }
}
