/*
 * Exercises the admin profile repository against the seeded admin account and a freshly invited
 * staff member. The first test edits the profile and password, and the second sends and verifies
 * two-factor codes. The third invites a staff member through the role and staff repositories and
 * completes the invitation. The tests share one TestHost per class, so the admin's stored profile
 * keeps any changes made by a test that ran before.
 */
using DataLayer.Configurations;
using DataLayer.Dtos.ProfileDto.ViewSetNewProfile;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Dtos.UserDto;
using DataLayer.Repository.AdminRepo.AdminProfileRepo;
using DataLayer.Repository.AdminRepo.AdminRoleRepo;
using DataLayer.Repository.AdminRepo.AdminStaffRepo;
using GarsaLia.Configurations;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class AdminProfileRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public AdminProfileRepositoryTests(TestHost host) => _host = host;

        /// <summary>
        /// Reloads the admin untracked on every call, so each read sees what the repositories have
        /// saved since the last one.
        /// </summary>
        private Task<GarsaLia.Models.User> Admin() => _host.Db().Users.AsNoTracking().SingleAsync(u => u.Email == "admin@yopmail.com");

        [Fact]
        public async Task The_admin_reads_and_edits_his_profile_and_changes_his_password()
        {
            var admin = await Admin();
            var repo = _host.Get<IAdminProfileRepository>();

            // Only LastName and City are set, and the GetUser check below still shows the first
            // name as before, so unset fields leave stored values alone.
            var updated = await repo.UpdateProfile(new UpdateUserDto { LastName = "Root", City = "Oslo" }, admin.Id);
            Assert.Equal((200, "User updated successfully."), (updated.StatusCode, updated.Title));
            var got = await repo.GetUser(admin.Id);
            Assert.Equal((200, "Data found."), (got.StatusCode, got.Title));
            var view = Assert.IsType<ViewUserDto>(got.Data);
            Assert.Equal((admin.Id, "admin", "Root", "Oslo", "admin"), (view.Id, view.FirstName, view.LastName, view.City, view.RoleName));
            Assert.Equal(404, (await repo.GetUser(Guid.NewGuid())).StatusCode);
            Assert.Equal(404, (await repo.UpdateProfile(new UpdateUserDto(), Guid.NewGuid())).StatusCode);

            // ChangePassword saves the user entity it is given, with the password already
            // encrypted; the final check shows that LastName and City survive the save.
            var user = (await repo.GetUserAsync(admin.Id))!;
            user.Password = PasswordConfigurations.Encrypt("n3w-secret");
            var changed = await repo.ChangePassword(user);
            Assert.Equal((200, "Password Updated successfully."), (changed.StatusCode, changed.Title));
            var stored = await Admin();
            Assert.Equal(("n3w-secret", "Root", "Oslo"), (PasswordConfigurations.Decrypt(stored.Password!), stored.LastName, stored.City));
        }

        [Fact]
        public async Task Two_factor_codes_are_sent_by_email_or_phone_and_only_the_latest_right_one_verifies()
        {
            var admin = await Admin();
            var repo = _host.Get<IAdminProfileRepository>();

            // The channel name is matched ignoring case. Both calls in the tuple run: the first
            // call's status and the second call's title are the values checked.
            Assert.Equal((200, "Otp sent."), ((await repo.GenerateTwoFactorOtp(admin.Id, 111111, "Email")).StatusCode, (await repo.GenerateTwoFactorOtp(admin.Id, 222222, "email")).Title));
            Assert.Equal(200, (await repo.GenerateTwoFactorOtp(admin.Id, 333333, "phone")).StatusCode);
            // Ordering by code value gives 111111, 222222 and 333333; all three codes are kept as
            // separate rows, the first two for email and the third for phone.
            Assert.Equal(new[] { OtpFor.Email, OtpFor.Email, OtpFor.Phone }, await _host.Db().Otps.Where(o => o.UserId == admin.Id).OrderBy(o => o.otp).Select(o => o.For).ToArrayAsync());
            // Only the two email codes produce mail to this address, and exactly one message
            // carries 222222 under the 2FA subject.
            var mails = _host.Smtp.ReceivedEmail.Where(m => m.ToAddresses[0].Address == admin.Email).ToList();
            Assert.Equal(2, mails.Count);
            Assert.Single(mails, m => m.MessageParts[0].BodyData.Contains("222222") && m.Headers["Subject"] == "GarsaLia's 2FA Otp");

            // 111111, superseded by 222222, is refused although its row is still stored, and the
            // phone code 333333 is refused on the email channel; neither refusal sets the email
            // flag.
            Assert.Equal((404, "Otp not found."), ((await repo.VerifyTwoFactorOtp(admin.Id, 111111, "email")).StatusCode, (await repo.VerifyTwoFactorOtp(admin.Id, 333333, "email")).Title));
            Assert.False((await Admin()).IsEmailAuth);
            var email = await repo.VerifyTwoFactorOtp(admin.Id, 222222, "email");
            Assert.Equal((200, "email verified successfully"), (email.StatusCode, email.Title));
            Assert.Equal(200, (await repo.VerifyTwoFactorOtp(admin.Id, 333333, "phone")).StatusCode);
            var stored = await Admin();
            Assert.Equal((true, true), (stored.IsEmailAuth, stored.IsPhoneAuth));
        }

        [Fact]
        public async Task An_invited_admin_staff_member_sees_his_role_and_permissions_then_sets_his_password()
        {
            var admin = await Admin();
            // The first two admin-type services by name become the Support role's permissions, so
            // the invited user's permission list can be compared against them.
            var services = await _host.Db().AppServices.Where(s => s.AppServiceType == AppServiceType.admin).OrderBy(s => s.Name).Take(2).ToListAsync();
            Assert.Equal(200, (await _host.Get<IAdminRoleRepository>().CreateRole(new CreateRoleDto { RoleName = "Support", AppServices = services.Select(s => s.Id).ToList() }, admin.Id)).StatusCode);
            var roleId = (await _host.Db().Roles.SingleAsync(r => r.RoleName == "Support")).Id;
            Assert.Equal(200, (await _host.Get<IAdminStaffRepository>().AddStaff(new AddStaffDto { FirstName = "Ann", LastName = "Agent", Email = "ann@profile.test", Phone = "5550301", RoleId = roleId }, admin.Id)).StatusCode);
            var ann = await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Email == "ann@profile.test");
            var repo = _host.Get<IAdminProfileRepository>();

            // The read overload of SetNewProfile returns the invited user's details, role name and
            // the role's permissions; the permission names are sorted here before comparison.
            var resp = await repo.SetNewProfile(ann.Id);
            Assert.Equal((200, "Data found."), (resp.StatusCode, resp.Title));
            var view = Assert.IsType<ViewUserSetNewProfile>(resp.Data);
            Assert.Equal(("Ann", "ann@profile.test", "Support"), (view.FirstName, view.Email, view.RoleName));
            Assert.Equal(services.Select(s => s.Name), view.Permissions.Select(p => p.Name).Order());
            Assert.Equal(404, (await repo.SetNewProfile(Guid.NewGuid())).StatusCode);

            // The DTO overload stores the given password, already encrypted, and moves the user
            // from Pending to Active.
            var set = await repo.SetNewProfile(new SetNewProfileDto { Password = PasswordConfigurations.Encrypt("s3t") }, ann.Id);
            Assert.Equal((200, "User profile activated."), (set.StatusCode, set.Title));
            var stored = await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == ann.Id);
            Assert.Equal((UserStatuses.Active, "s3t"), (stored.Status, PasswordConfigurations.Decrypt(stored.Password!)));
            // Once the user is active, the read overload answers 409 instead of the profile; both
            // calls in the tuple run.
            Assert.Equal((409, "User is not invited."), ((await repo.SetNewProfile(ann.Id)).StatusCode, (await repo.SetNewProfile(ann.Id)).Title));
            Assert.Equal(404, (await repo.SetNewProfile(new SetNewProfileDto { Password = "x" }, Guid.NewGuid())).StatusCode);

            // For a staff member, GetUser answers with the parent admin's id and role, not with
            // Ann's own.
            var staffView = await repo.GetUser(ann.Id);
            Assert.Equal(200, staffView.StatusCode);
            Assert.Equal((admin.Id, "admin"), (((ViewUserDto)staffView.Data!).Id, ((ViewUserDto)staffView.Data!).RoleName));
        }
    }
}
