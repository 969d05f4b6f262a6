/*
 * Takes an admin staff member from invitation to deletion. A Support role is created first and two
 * people are invited under it. The list is then paged and filtered, one person is updated and
 * deleted, and the invitation mail is also sent directly. The fake SMTP server records each
 * invitation, so the link and role name in its body can be checked.
 */
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Repository.AdminRepo.AdminRoleRepo;
using DataLayer.Repository.AdminRepo.AdminStaffRepo;
using GarsaLia.Configurations;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class AdminStaffRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public AdminStaffRepositoryTests(TestHost host) => _host = host;

        [Fact]
        public async Task Admin_staff_are_invited_listed_filtered_updated_and_deleted()
        {
            var admin = await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Email == "admin@yopmail.com");
            // The role needs no services here; only its id and name are used below.
            Assert.Equal(200, (await _host.Get<IAdminRoleRepository>().CreateRole(new CreateRoleDto { RoleName = "Support" }, admin.Id)).StatusCode);
            var roleId = (await _host.Db().Roles.SingleAsync(r => r.RoleName == "Support")).Id;
            var repo = _host.Get<IAdminStaffRepository>();

            var resp = await repo.AddStaff(new AddStaffDto { FirstName = "Ann", LastName = "Agent", Email = "ann@staff.test", Phone = "5550201", RoleId = roleId }, admin.Id);
            Assert.Equal((200, "User invited successfully."), (resp.StatusCode, resp.Title));
            Assert.Equal(200, (await repo.AddStaff(new AddStaffDto { FirstName = "Bob", LastName = "Baker", Email = "bob@staff.test", Phone = "5550202", RoleId = roleId }, admin.Id)).StatusCode);
            var ann = await _host.Db().Users.AsNoTracking().Include(u => u.userRole).SingleAsync(u => u.Email == "ann@staff.test");
            // An invited user is linked to the inviting admin, takes the chosen role, waits as
            // Pending and gets the adminstaff user role.
            Assert.Equal((admin.Id, roleId, UserStatuses.Pending, "adminstaff"), (ann.ParentId, ann.RoleId, ann.Status, ann.userRole!.Name));
            // Exactly one mail reaches Ann, and its body holds the set-profile link with a token
            // and the role name.
            var mail = Assert.Single(_host.Smtp.ReceivedEmail, m => m.ToAddresses[0].Address == ann.Email);
            Assert.Equal("Set New Profile", mail.Headers["Subject"]);
            Assert.Contains("https://devadmin.prms.test/profile/setProfile?token=", mail.MessageParts[0].BodyData);
            Assert.Contains(">Support<", mail.MessageParts[0].BodyData);
            // A second invitation with the same email answers 409.
            var dup = await repo.AddStaff(new AddStaffDto { FirstName = "Ann", Email = "ann@staff.test", RoleId = roleId }, admin.Id);
            Assert.Equal((409, "This email has already been taken."), (dup.StatusCode, dup.Title));

            // Page 0 of size 1 shows Bob, who was invited last, so staff list newest first; two
            // people give two pages.
            var page = TestHost.Json((await repo.ViewAllStaff(0, 1, admin.Id, null!, null!, null!)).Data);
            Assert.Equal((2, 2, true), ((int)page["totalItems"]!, (int)page["totalPage"]!, (bool)page["hasNext"]!));
            Assert.Equal(("bob@staff.test", "Support"), ((string)page["viewAllStaff"]![0]!["Email"]!, (string)page["viewAllStaff"]![0]!["RoleName"]!));
            // Name, email and phone filters match parts of the text ignoring case: the last name
            // AGENT, the email prefix and the phone digits all point to Ann.
            var found = TestHost.Json((await repo.ViewAllStaff(0, 10, admin.Id, "AGENT", "ann@", "0201")).Data)["viewAllStaff"]!;
            Assert.Equal(ann.Id, (Guid)found.Single()["Id"]!);
            Assert.Equal(404, (await repo.ViewAllStaff(0, 10, admin.Id, "zed", null!, null!)).StatusCode);

            // Fields left unset keep their values: LastName and RoleId are unchanged afterwards.
            var updated = await repo.UpdateStaff(new UpdateStaffDto { Id = ann.Id, FirstName = "Anna", Phone = "5550299" });
            Assert.Equal((200, "Staff updated successfully."), (updated.StatusCode, updated.Title));
            var stored = await repo.GetUserAsync(ann.Id);
            Assert.Equal(("Anna", "Agent", "5550299", roleId), (stored.FirstName, stored.LastName, stored.Phone, stored.RoleId));
            Assert.Equal(404, (await repo.UpdateStaff(new UpdateStaffDto { Id = Guid.NewGuid() })).StatusCode);

            // The user row is removed outright, so a second delete answers 404.
            var deleted = await repo.DeleteStaff(ann.Id);
            Assert.Equal((200, "Deleted successfully"), (deleted.StatusCode, deleted.Title));
            Assert.False(await _host.Db().Users.AnyAsync(u => u.Id == ann.Id));
            Assert.Equal(404, (await repo.DeleteStaff(ann.Id)).StatusCode);

            // sendEmail can be called on its own, and the token passed in appears at the end of
            // the link.
            Assert.True(await repo.sendEmail("Cid", "cid@staff.test", "tok123", "admin", "Support"));
            Assert.Contains("https://devadmin.prms.test/profile/setProfile?token=tok123", Assert.Single(_host.Smtp.ReceivedEmail, m => m.ToAddresses[0].Address == "cid@staff.test").MessageParts[0].BodyData);
        }
    }
}
