/*
 * Walks an admin role through its life. The admin-type app services are listed, and two roles are
 * created with permission rows, then listed with paging and search. One role is renamed with a new
 * service set and its permission flags are edited, and both roles are deleted. Each step is
 * checked against the database as well as the repository's response.
 */
using DataLayer.Configurations;
using DataLayer.Dtos.AppServicesDto;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Repository.AdminRepo.AdminRoleRepo;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class AdminRoleRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public AdminRoleRepositoryTests(TestHost host) => _host = host;

        [Fact]
        public async Task An_admin_role_is_created_listed_renamed_given_permissions_and_deleted()
        {
            var admin = await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Email == "admin@yopmail.com");
            var repo = _host.Get<IAdminRoleRepository>();
            Assert.Equal(admin.Email, (await repo.GetUserAsync(admin.Id)).Email);
            var services = Assert.IsType<List<ViewAppServicesDto>>((await repo.GetAppServices()).Data);
            Assert.Equal(await _host.Db().AppServices.Where(s => s.AppServiceType == AppServiceType.admin).Select(s => s.Name).OrderBy(n => n).ToListAsync(), services.Select(s => s.Name).Order());
            // Seven admin-type services are seeded, and the id list taken from them decides which
            // services each role gets below.
            Assert.Equal(7, services.Count);
            var ids = services.Select(s => s.Id).ToList();

            var created = await repo.CreateRole(new CreateRoleDto { RoleName = "Auditor", AppServices = ids.Take(2).ToList() }, admin.Id);
            Assert.Equal((200, "Role created successfully."), (created.StatusCode, created.Title));
            Assert.Equal(200, (await repo.CreateRole(new CreateRoleDto { RoleName = "Cashier", AppServices = ids.Take(1).ToList() }, admin.Id)).StatusCode);
            var role = await _host.Db().Roles.AsNoTracking().Include(r => r.Permissions).SingleAsync(r => r.RoleName == "Auditor");
            // Each chosen service becomes one permission row owned by the role, and the role
            // records the creating admin; new permissions start with the checked flags off.
            Assert.Equal((admin.Id, 2), (role.UserId, role.Permissions.Count));
            Assert.DoesNotContain(role.Permissions, p => p.IsView || p.IsCreate || p.IsDelete);

            // Page 0 of size 1 holds Cashier, the role created last, so roles list newest first;
            // two records give two pages.
            var list = TestHost.Json((await repo.GetRoles(0, 1, admin.Id, null!)).Data);
            Assert.Equal((2, 2, true), ((int)list["TotalRecords"]!, (int)list["TotalPage"]!, (bool)list["HasNext"]!));
            Assert.Equal("Cashier", (string)list["Data"]![0]!["RoleName"]!);
            // The search text matches part of the role name ignoring case, and each role carries
            // its permissions' service names.
            var audit = TestHost.Json((await repo.GetRoles(0, 10, admin.Id, "AUDIT")).Data)["Data"]!.Single();
            Assert.Equal(services.Take(2).Select(s => s.Name).Order(), audit["viewPermissionDtos"]!.Select(p => (string)p["ServiceName"]!).Order());
            Assert.Equal(404, (await repo.GetRoles(0, 10, admin.Id, "nobody")).StatusCode);
            Assert.Equal(new[] { "Cashier", "Auditor" }, Assert.IsType<List<ViewRoleDDL>>((await repo.ViewRolesForDDL(admin.Id)).Data).Select(r => r.RoleName));

            // AppServiceIds replaces the set: the services at positions 1 to 3 are kept or added
            // and the one at position 0 is dropped, leaving three permission rows.
            var renamed = await repo.UpdateRole(new UpdateRoleDto { Id = role.Id, RoleName = "Senior Auditor", AppServiceIds = ids.Skip(1).Take(3).ToList() });
            Assert.Equal((200, "Role updated successfully."), (renamed.StatusCode, renamed.Title));
            role = await _host.Db().Roles.AsNoTracking().Include(r => r.Permissions).SingleAsync(r => r.Id == role.Id);
            Assert.Equal("Senior Auditor", role.RoleName);
            Assert.Equal(ids.Skip(1).Take(3).Order(), role.Permissions.Select(p => p.AppServiceId).Order());

            var first = role.Permissions.First();
            // Only the listed permission changes: flags sent as true are stored, flags left out
            // stay false, and its service and role links are kept.
            var perms = await repo.UpdatePermissions(new() { new UpdatePermissionsDto { Id = first.Id, IsView = true, IsExport = true } });
            Assert.Equal((200, "Permissions updated successfully."), (perms.StatusCode, perms.Title));
            var stored = await _host.Db().Permissions.AsNoTracking().SingleAsync(p => p.Id == first.Id);
            Assert.Equal((true, true, false, first.AppServiceId, role.Id), (stored.IsView, stored.IsExport, stored.IsCreate, stored.AppServiceId, stored.RoleId));

            // Deleting a role also removes its permission rows; a second delete and an unknown id
            // both answer 404.
            var deleted = await repo.DeleteRole(role.Id);
            Assert.Equal((200, "Role deleted successfully."), (deleted.StatusCode, deleted.Title));
            Assert.False(await _host.Db().Roles.AnyAsync(r => r.Id == role.Id));
            Assert.False(await _host.Db().Permissions.AnyAsync(p => p.RoleId == role.Id));
            Assert.Equal((404, "Role not found."), ((await repo.DeleteRole(role.Id)).StatusCode, (await repo.DeleteRole(Guid.NewGuid())).Title));
            var idle = await _host.Db().Roles.SingleAsync(r => r.RoleName == "Cashier");
            // An update with no service list still succeeds, and the renamed role can then be
            // deleted.
            Assert.Equal(200, (await repo.UpdateRole(new UpdateRoleDto { Id = idle.Id, RoleName = "Idle" })).StatusCode);
            Assert.Equal(200, (await repo.DeleteRole(idle.Id)).StatusCode);
            Assert.False(await _host.Db().Roles.AnyAsync(r => r.Id == idle.Id));
        }
    }
}
