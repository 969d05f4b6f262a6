/*
 * Tests the staff repository one organisation at a time. Inviting a member stores a pending user
 * and mails a set-profile link. Listing pages and filters the organisation's staff. Updating,
 * re-inviting and deleting change only that organisation's members. Mails sent to an address are
 * read back through AccountSteps, so each check counts or inspects the mails for one address.
 */
using DataLayer.Dtos.StaffDto;
using DataLayer.Repository.RoleRepo;
using DataLayer.Repository.StaffRepo;
using GarsaLia.Configurations;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class StaffRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public StaffRepositoryTests(TestHost host) => _host = host;
        private IStaffRepository Staff => _host.Get<IStaffRepository>();
        /// <summary>
        /// Prefix of the set-profile link. AccountSteps.LinkUser reads the mailed link after it,
        /// and the tests expect the result to be the invited user's id.
        /// </summary>
        private const string SetProfile = "https://dev.prms.test/profile/setProfile?token=";

        [Fact]
        public async Task Add_stores_a_pending_staff_member_and_mails_the_set_profile_link_resend_mails_it_again()
        {
            var org = await _host.Organisation("add@staff.test");
            var role = await AccountSteps.Role(_host, org, "Clerk", "Dashboard");
            var dto = new AddStaffDto { FirstName = "Nina", LastName = "New", Email = "nina@staff.test", Phone = "5551234", CountryCode = "+1", RoleId = role.Id };
            var resp = await Staff.AddStaff(dto, org.Id);
            Assert.Equal((200, "User invited successfully."), (resp.StatusCode, resp.Title));

            var stored = await _host.Db().Users.AsNoTracking().Include(u => u.userRole).SingleAsync(u => u.Email == "nina@staff.test");
            // The member belongs to the organisation through ParentId, gets the staff user role,
            // and stays Pending until the profile is set.
            Assert.Equal((org.Id, role.Id, "staff", UserStatuses.Pending, "Nina", "5551234", "+1"), (stored.ParentId, stored.RoleId, stored.userRole!.Name, stored.Status, stored.FirstName, stored.Phone, stored.CountryCode));
            var body = AccountSteps.Body(AccountSteps.Mail(_host, "nina@staff.test", "Set New Profile"));
            Assert.Contains("Hey Nina,", body);
            // The mail names the inviter and, in the next check, the role.
            Assert.Contains("Olga</span> has invited you", body);
            Assert.Contains("Clerk</span>", body);
            Assert.Equal(stored.Id, AccountSteps.LinkUser(body, SetProfile));
            Assert.Equal("nina@staff.test", (await Staff.GetUserAsync(stored.Id)).Email);

            // Inviting the same email again gives 409 and adds no second user.
            Assert.Equal((409, "This email has already been taken."), ((await Staff.AddStaff(dto, org.Id)) is var d ? (d.StatusCode, d.Title) : default));
            Assert.Equal(1, await _host.Db().Users.CountAsync(u => u.ParentId == org.Id));

            // Resending mails a second link for the same user.
            Assert.Equal((200, "Email sent successfully."), ((await Staff.ResendEmail(stored.Id)) is var r ? (r.StatusCode, r.Title) : default));
            var bodies = AccountSteps.Bodies(_host, "nina@staff.test", "Set New Profile");
            Assert.Equal(2, bodies.Length);
            Assert.All(bodies, b => Assert.Equal(stored.Id, AccountSteps.LinkUser(b, SetProfile)));
        }

        [Fact]
        public async Task View_pages_the_organisations_staff_newest_first_and_filters_them()
        {
            var org = await _host.Organisation("view@staff.test");
            var other = await _host.Organisation("other@staff.test");
            await AccountSteps.Invite(_host, other, "foreign@staff.test", "Dashboard");
            var names = new[] { "ann", "bob", "cat", "dan", "eve" };
            foreach (var n in names) await AccountSteps.Invite(_host, org, n + "@staff.test", "Dashboard");
            var active = await AccountSteps.Staff(_host, org, "fay@staff.test", "pw", "Dashboard");

            // Page 1 of size 4 is the second page. Six members newest first leave only the two
            // oldest invitations there, with no next page.
            var page = await Staff.ViewStaff(1, 4, org.Id, null!, null!, null!);
            Assert.Equal((200, "Data found."), (page.StatusCode, page.Title));
            var json = TestHost.Json(page.Data);
            Assert.Equal((false, true, 1, 6, 2), ((bool)json["hasNextPage"]!, (bool)json["hasPreviousPage"]!, (int)json["pageNo"]!, (int)json["staffCount"]!, (int)json["totalPages"]!));
            Assert.Equal(new[] { "bob@staff.test", "ann@staff.test" }, json["userResult"]!.Select(u => (string)u["Email"]!));
            // Empty filter strings apply no filter.
            var first = TestHost.Json((await Staff.ViewStaff(0, 4, org.Id, "", "", "")).Data);
            Assert.Equal(new[] { "fay", "eve", "dan", "cat" }, first["userResult"]!.Select(u => (string)u["LastName"]!));
            Assert.True((bool)first["hasNextPage"]!);
            // The helper names a member's role after the member's email, which the role filter
            // below matches.
            Assert.Equal("Role of fay@staff.test", (string)first["userResult"]![0]!["RoleName"]!);

            async Task<string[]> Emails(string name, string email, string phone, string? role = null, int? status = null)
            {
                var r = await Staff.ViewStaff(0, 10, org.Id, name, email, phone, role, status);
                Assert.Contains(r.StatusCode, new[] { 200, 404 });
                return r.StatusCode == 404 ? Array.Empty<string>() : TestHost.Json(r.Data)["userResult"]!.Select(u => (string)u["Email"]!).ToArray();
            }
            Assert.Equal(new[] { "cat@staff.test" }, await Emails("CAT", "", ""));
            Assert.Equal(new[] { "dan@staff.test" }, await Emails("", "dan@", ""));
            Assert.Equal(6, (await Emails("", "", "555")).Length);
            // The role filter matches part of the role name regardless of case.
            Assert.Equal(new[] { "eve@staff.test" }, await Emails("", "", "", "of EVE@"));
            Assert.Equal(new[] { "fay@staff.test" }, await Emails("", "", "", null, (int)UserStatuses.Active));
            Assert.Equal(5, (await Emails("", "", "", null, (int)UserStatuses.Pending)).Length);
            // A status value of 99 matches no status and is not applied, so all six members come
            // back.
            Assert.Equal(6, (await Emails("", "", "", null, 99)).Length);
            Assert.Equal(404, (await Staff.ViewStaff(0, 10, org.Id, "nobody", "", "")).StatusCode);

            // Listed as a staff member, the organisation's staff appear without the caller: five
            // of six.
            var asStaff = TestHost.Json((await Staff.ViewStaff(0, 10, active.Id, "", "", "")).Data);
            Assert.Equal(5, asStaff["userResult"]!.Count());
            Assert.DoesNotContain(asStaff["userResult"]!, u => (string)u["Email"]! == "fay@staff.test");
            Assert.Equal(200, (await Staff.AddStaff(new AddStaffDto { FirstName = "Gus", LastName = "Nophone", Email = "gus@staff.test", RoleId = active.RoleId }, org.Id)).StatusCode);
            Assert.Equal(200, (await Staff.AddStaff(new AddStaffDto { FirstName = "Hal", LastName = "Norole", Email = "hal@staff.test" }, org.Id)).StatusCode);
            // Members added without a phone do not match the phone filter, so the count stays at
            // six.
            Assert.Equal(6, (await Emails("", "", "555")).Length);
        }

        [Fact]
        public async Task Update_changes_the_given_fields_and_reinvites_a_pending_member_delete_removes_one()
        {
            var org = await _host.Organisation("upd@staff.test");
            var invited = await AccountSteps.Invite(_host, org, "pending@staff.test", "Dashboard");
            var newRole = await AccountSteps.Role(_host, org, "Manager", "Dashboard", "Billing & Invoicing");
            // UpdateStaff takes no organisation id, so the organisation is signed in on the host
            // first.
            _host.SignIn(org);
            var resp = await Staff.UpdateStaff(new UpdateStaffDto { Id = invited.Id, LastName = "Renamed", RoleId = newRole.Id });
            Assert.Equal((200, "Staff updated successfully."), (resp.StatusCode, resp.Title));
            var stored = await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == invited.Id);
            Assert.Equal(("Sam", "Renamed", "pending@staff.test", newRole.Id, UserStatuses.Pending), (stored.FirstName, stored.LastName, stored.Email, stored.RoleId, stored.Status));
            // Updating a pending member mails the invitation again, and only the new mail names
            // the new role.
            Assert.Equal(2, AccountSteps.Bodies(_host, "pending@staff.test", "Set New Profile").Length);
            Assert.Single(AccountSteps.Bodies(_host, "pending@staff.test", "Set New Profile"), b => b.Contains(">Manager<"));
            Assert.Equal(404, (await Staff.UpdateStaff(new UpdateStaffDto { Id = Guid.NewGuid(), LastName = "X" })).StatusCode);
            var other = await _host.Organisation("oth@staff.test");
            // Another organisation's owner cannot be updated through this call and keeps the last
            // name Owner.
            Assert.Equal(404, (await Staff.UpdateStaff(new UpdateStaffDto { Id = other.Id, LastName = "X" })).StatusCode);
            Assert.Equal("Owner", (await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == other.Id)).LastName);

            Assert.Equal(200, (await _host.Get<IRoleRepository>().DeleteRole(newRole.Id)).StatusCode);
            // Even with its role deleted, the pending member can still be updated and is
            // re-invited under the new first name.
            Assert.Equal(200, (await Staff.UpdateStaff(new UpdateStaffDto { Id = invited.Id, FirstName = "Sue" })).StatusCode);
            Assert.Contains(AccountSteps.Bodies(_host, "pending@staff.test", "Set New Profile"), b => b.Contains("Hey Sue,"));

            var active = await AccountSteps.Staff(_host, org, "act@staff.test", "pw", "Dashboard");
            Assert.Equal(200, (await Staff.UpdateStaff(new UpdateStaffDto { Id = active.Id, Phone = "999" })).StatusCode);
            Assert.Equal("999", (await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == active.Id)).Phone);
            // An active member gets no new mail on update; only the earlier mail remains.
            Assert.Single(AccountSteps.Bodies(_host, "act@staff.test", "Set New Profile"));

            // Deleting one member leaves the others in place, and a second delete gives 404.
            Assert.Equal((200, "Deleted successfully"), ((await Staff.DeleteStaff(invited.Id)) is var d ? (d.StatusCode, d.Title) : default));
            Assert.False(await _host.Db().Users.AnyAsync(u => u.Id == invited.Id));
            Assert.True(await _host.Db().Users.AnyAsync(u => u.Id == active.Id));
            Assert.Equal(404, (await Staff.DeleteStaff(invited.Id)).StatusCode);
        }
    }
}
