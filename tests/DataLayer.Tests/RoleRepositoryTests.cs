/*
 * Tests the role repository against the seeded app services. It covers which services a role may
 * use and how an organisation or its staff create a role. It also covers how roles are paged,
 * filtered and listed, and how updating, setting permission flags and deleting affect a role's
 * permissions and its staff. Service ids are looked up in the database by name, so the tests do
 * not depend on seeded ids.
 */
using DataLayer.Configurations;
using DataLayer.Dtos.AppServicesDto;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Repository.RoleRepo;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class RoleRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public RoleRepositoryTests(TestHost host) => _host = host;
        /// <summary>
        /// Resolved from the host on every use.
        /// </summary>
        private IRoleRepository Roles => _host.Get<IRoleRepository>();

        /// <summary>
        /// Only organisation-type services are matched; a name with no such service is simply
        /// missing from the array.
        /// </summary>
        private async Task<Guid[]> ServiceIds(params string[] names) =>
            (await _host.Db().AppServices.Where(s => names.Contains(s.Name) && s.AppServiceType == AppServiceType.organization).Select(s => s.Id).ToListAsync()).ToArray();

        [Fact]
        public async Task App_services_are_the_organisation_ones_and_a_new_role_views_the_chosen_ones()
        {
            var services = await Roles.GetAppServices();
            Assert.Equal((200, "Data found."), (services.StatusCode, services.Title));
            var list = (List<ViewAppServicesDto>)services.Data!;
            // Ten of the seeded services are organisation-type, the same count the seeder test
            // checks; Firms is not among them.
            Assert.Equal(10, list.Count);
            Assert.Contains(list, s => s.Name == "Upload & Extract Reports");
            Assert.DoesNotContain(list, s => s.Name == "Firms");

            var org = await _host.Organisation("create@role.test");
            var chosen = list.Where(s => s.Name is "Dashboard" or "Process Reports").Select(s => s.Id).ToList();
            var resp = await Roles.CreateRole(new CreateRoleDto { RoleName = "Clerk", AppServices = chosen }, org.Id);
            Assert.Equal((200, "Role created successfully."), (resp.StatusCode, resp.Title));
            var role = await _host.Db().Roles.AsNoTracking().Include(r => r.Permissions).ThenInclude(p => p.AppService).SingleAsync(r => r.RoleName == "Clerk");
            Assert.Equal(org.Id, role.UserId);
            Assert.Equal(new[] { "Dashboard", "Process Reports" }, role.Permissions.Select(p => p.AppService!.Name).OrderBy(n => n));
            // A new role gets only view rights on each chosen service, and every other flag starts
            // false.
            Assert.All(role.Permissions, p => Assert.True(p.IsView && !p.IsCreate && !p.IsUpdate && !p.IsDelete && !p.IsImport && !p.IsExport));

            var staff = await AccountSteps.Staff(_host, org, "st@role.test", "pw", "Dashboard");
            // A role created by a staff member belongs to the staff member's organisation, as the
            // owner check shows.
            Assert.Equal(200, (await Roles.CreateRole(new CreateRoleDto { RoleName = "ByStaff", AppServices = chosen }, staff.Id)).StatusCode);
            Assert.Equal(org.Id, (await _host.Db().Roles.SingleAsync(r => r.RoleName == "ByStaff")).UserId);
            Assert.Equal("st@role.test", (await Roles.GetUserAsync(staff.Id))!.Email);
        }

        [Fact]
        public async Task Roles_are_paged_newest_first_filtered_by_name_and_listed_for_a_drop_down()
        {
            var org = await _host.Organisation("list@role.test");
            var other = await _host.Organisation("other@role.test");
            // A role of another organisation, which must stay out of every list below.
            await AccountSteps.Role(_host, other, "Foreign", "Dashboard");
            var ids = await ServiceIds("Dashboard", "Billing & Invoicing");
            foreach (var name in new[] { "Alpha", "Beta", "Gamma", "Delta", "Epsilon" })
                Assert.Equal(200, (await Roles.CreateRole(new CreateRoleDto { RoleName = name, AppServices = ids.ToList() }, org.Id)).StatusCode);

            // Page 1 of size 2 is the second page. Five roles newest first split as Epsilon, Delta
            // | Gamma, Beta | Alpha, giving 3 pages with both a next and a previous page.
            var page = await Roles.GetRoles(1, 2, org.Id, null!);
            Assert.Equal((200, "Data found."), (page.StatusCode, page.Title));
            var json = TestHost.Json(page.Data);
            Assert.Equal((true, true, 1, 5, 3), ((bool)json["HasNextPage"]!, (bool)json["HasPreviousPage"]!, (int)json["PageNo"]!, (int)json["TotalAvailableData"]!, (int)json["TotalPage"]!));
            Assert.Equal(new[] { "Gamma", "Beta" }, json["GetAllRoles"]!.Select(r => (string)r["RoleName"]!));
            Assert.Equal(new[] { "Billing & Invoicing", "Dashboard" }, json["GetAllRoles"]![0]!["viewPermissionDtos"]!.Select(p => (string)p["ServiceName"]!).OrderBy(n => n));

            // "TA" matches Delta and Beta only in lower case, so the name filter ignores case, and
            // the results stay newest first.
            var filtered = TestHost.Json((await Roles.GetRoles(0, 10, org.Id, "TA")).Data);
            Assert.Equal(new[] { "Delta", "Beta" }, filtered["GetAllRoles"]!.Select(r => (string)r["RoleName"]!));
            Assert.Equal((2, 1, false), ((int)filtered["TotalAvailableData"]!, (int)filtered["TotalPage"]!, (bool)filtered["HasNextPage"]!));
            // A name that matches nothing gives 404, not an empty page.
            Assert.Equal(404, (await Roles.GetRoles(0, 10, org.Id, "zeta")).StatusCode);

            var ddl = await Roles.ViewRolesForDDL(org.Id);
            Assert.Equal((200, "Data found."), (ddl.StatusCode, ddl.Title));
            // The drop-down list is not paged: it holds all five roles, newest first, and none of
            // the other organisation's.
            Assert.Equal(new[] { "Epsilon", "Delta", "Gamma", "Beta", "Alpha" }, ((List<ViewRoleDDL>)ddl.Data!).Select(r => r.RoleName));
        }

        [Fact]
        public async Task Update_renames_and_resets_services_permissions_take_flags_delete_frees_the_staff()
        {
            var org = await _host.Organisation("upd@role.test");
            // The member's role, read back through its RoleId, is the one edited below. Having a
            // member on it lets the delete step show what happens to assigned staff.
            var staff = await AccountSteps.Staff(_host, org, "st@upd.test", "pw", "Dashboard", "Process Reports");
            var role = (await _host.Db().Roles.AsNoTracking().SingleAsync(r => r.Id == staff.RoleId))!;

            // The update replaces the role's service set with exactly these two services, as the
            // next checks show.
            var resp = await Roles.UpdateRole(new UpdateRoleDto { Id = role.Id, RoleName = "Reviewer", AppServiceIds = (await ServiceIds("Process Reports", "Case Management")).ToList() });
            Assert.Equal((200, "Role updated successfully."), (resp.StatusCode, resp.Title));
            var stored = await _host.Db().Roles.AsNoTracking().Include(r => r.Permissions).ThenInclude(p => p.AppService).SingleAsync(r => r.Id == role.Id);
            Assert.Equal("Reviewer", stored.RoleName);
            Assert.Equal(new[] { "Case Management", "Process Reports" }, stored.Permissions.Select(p => p.AppService!.Name).OrderBy(n => n));

            var perm = stored.Permissions.Single(p => p.AppService!.Name == "Case Management");
            // Flags left unset in the DTO come out false, so the update writes all six flags and
            // not only the given ones.
            var upd = await Roles.UpdatePermissions(new List<UpdatePermissionsDto> { new() { Id = perm.Id, IsView = true, IsCreate = true, IsDelete = true, IsExport = true } });
            Assert.Equal((200, "Permissions updated successfully."), (upd.StatusCode, upd.Title));
            // The response data is the list of updated permissions.
            Assert.Equal(perm.Id, Assert.Single((List<Permission>)upd.Data!).Id);
            var flags = await _host.Db().Permissions.AsNoTracking().SingleAsync(p => p.Id == perm.Id);
            Assert.Equal((true, true, false, true, false, true), (flags.IsView, flags.IsCreate, flags.IsUpdate, flags.IsDelete, flags.IsImport, flags.IsExport));

            // Deleting the role also removes its permissions and clears RoleId on its staff, who
            // stay as users. A second delete finds nothing and gives 404.
            Assert.Equal((200, "Role deleted successfully."), ((await Roles.DeleteRole(role.Id)) is var d ? (d.StatusCode, d.Title) : default));
            Assert.False(await _host.Db().Roles.AnyAsync(r => r.Id == role.Id));
            Assert.False(await _host.Db().Permissions.AnyAsync(p => p.RoleId == role.Id));
            Assert.Null((await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == staff.Id)).RoleId);
            Assert.Equal(404, (await Roles.DeleteRole(role.Id)).StatusCode);
        }
    }
}
