/*
 * Covers the profile repository: partial profile updates, the user view for organisations and
 * their staff, password changes, email and phone two-factor enrolment driven by one-time codes,
 * and the first-login flow for invited staff. The caller chooses each code, so the tests know it
 * in advance. Email codes are then read back from the host's captured mail and phone codes from
 * the Otps table. Each accepted code is used up, and a wrong, reused or expired code answers 404.
 */
using DataLayer.Configurations;
using DataLayer.Dtos.ProfileDto.ViewSetNewProfile;
using DataLayer.Dtos.UserDto;
using DataLayer.Repository.AuthRepo;
using DataLayer.Repository.ProfileRepo;
using DataLayer.Repository.RoleRepo;
using GarsaLia.Configurations;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class ProfileRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public ProfileRepositoryTests(TestHost host) => _host = host;
        private IProfileRepository Profile => _host.Get<IProfileRepository>();

        [Fact]
        public async Task Update_changes_only_the_given_fields_and_staff_see_the_firm_of_their_organisation()
        {
            var org = await _host.Organisation("up@profile.test");
            var update = await Profile.UpdateProfile(new UpdateUserDto { LastName = "Newname", City = "Lyon", Country = "FR" }, org.Id);
            Assert.Equal((200, "User updated successfully."), (update.StatusCode, update.Title));
            var stored = await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == org.Id);
            // Only LastName and City changed, while first name, phone and firm name keep what
            // Organisation set, so fields left null in the dto are not written.
            Assert.Equal(("Olga", "Newname", "5550100", "Owner & Co", "Lyon"), (stored.FirstName, stored.LastName, stored.Phone, stored.FirmName, stored.City));

            var get = await Profile.GetUser(org.Id);
            Assert.Equal((200, "Data found."), (get.StatusCode, get.Title));
            var view = (ViewUserDto)get.Data!;
            // An organisation account reports the role name "organization".
            Assert.Equal((org.Id, "Newname", "organization", "Lyon", "FR"), (view.Id, view.LastName, view.RoleName, view.City, view.Country));

            // Staff makes a member of the organisation with a password, one permission and a role
            // named after its email.
            var staff = await AccountSteps.Staff(_host, org, "st@profile.test", "pw", "Dashboard");
            var staffView = (ViewUserDto)(await Profile.GetUser(staff.Id)).Data!;
            // A staff member's firm, city and country come from the organisation, including the
            // city changed above.
            Assert.Equal(("st@profile.test", "Role of st@profile.test", "Owner & Co", "Lyon", "FR"), (staffView.Email, staffView.RoleName, staffView.FirmName, staffView.City, staffView.Country));
            Assert.Equal("st@profile.test", (await Profile.GetUserAsync(staff.Id))!.Email);
        }

        [Fact]
        public async Task Change_password_stores_the_new_password_of_the_user_read_with_GetUserAsync()
        {
            var org = await _host.Organisation("pw@profile.test");
            // Kept in a local so that GetUserAsync and ChangePassword run on the same repository
            // instance, and ChangePassword receives the entity that read returned.
            var profile = Profile;
            var user = (await profile.GetUserAsync(org.Id))!;
            // Passwords are stored through PasswordConfigurations in a reversible form, so the
            // check below decrypts the stored value.
            user.Password = PasswordConfigurations.Encrypt("changed");
            Assert.Equal((200, "Password Updated successfully."), ((await profile.ChangePassword(user)) is var r ? (r.StatusCode, r.Title) : default));
            Assert.Equal("changed", PasswordConfigurations.Decrypt((await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == org.Id)).Password!));
            // A login with the plain new password succeeds, so the stored form is what login
            // expects.
            Assert.Equal(200, (await _host.Get<IAuthRepository>().Login(new LoginUserDto { Email = "pw@profile.test", Password = "changed" })).StatusCode);
        }

        [Fact]
        public async Task Two_factor_by_email_is_enabled_and_disabled_with_the_latest_mailed_otp()
        {
            var org = await _host.Organisation("tfa@profile.test");
            // The repository mails the caller's code under the enabling subject, and the next line
            // finds it in that mail's body.
            Assert.Equal((200, "Otp sent."), ((await Profile.GenerateTwoFactorEmailOtp(org.Id, 345678)) is var g ? (g.StatusCode, g.Title) : default));
            Assert.Contains("345678", AccountSteps.Body(AccountSteps.Mail(_host, "tfa@profile.test", "GarsaLia's 2FA Otp")));
            // A wrong code is refused and leaves IsEmailAuth off.
            Assert.Equal(404, (await Profile.VerifyTwoFactorEmailOtp(org.Id, 111111)).StatusCode);
            Assert.False((await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == org.Id)).IsEmailAuth);
            Assert.Equal((200, "Email verified successfully"), ((await Profile.VerifyTwoFactorEmailOtp(org.Id, 345678)) is var v ? (v.StatusCode, v.Title) : default));
            Assert.True((await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == org.Id)).IsEmailAuth);
            // The accepted code is used up, so presenting it again fails.
            Assert.Equal(404, (await Profile.VerifyTwoFactorEmailOtp(org.Id, 345678)).StatusCode);

            Assert.Equal(200, (await Profile.DisableTwoFactorEmailOtp(org.Id, 987654)).StatusCode);
            Assert.Contains("987654", AccountSteps.Body(AccountSteps.Mail(_host, "tfa@profile.test", "GarsaLia's 2FA Disable Otp")));
            // The enabling code cannot confirm the disable; only the code from the disable mail
            // can.
            Assert.Equal(404, (await Profile.ConfirmDisableTwoFactorEmailOtp(org.Id, 345678)).StatusCode);
            Assert.Equal((200, "Two factor email authentication has been disabled."), ((await Profile.ConfirmDisableTwoFactorEmailOtp(org.Id, 987654)) is var c ? (c.StatusCode, c.Title) : default));
            Assert.False((await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == org.Id)).IsEmailAuth);
            Assert.Equal(404, (await Profile.ConfirmDisableTwoFactorEmailOtp(org.Id, 987654)).StatusCode);
            // No codes remain for the user after the disable is confirmed.
            Assert.False(await _host.Db().Otps.AnyAsync(o => o.UserId == org.Id));
            Assert.Equal(200, (await Profile.GenerateTwoFactorEmailOtp(org.Id, 135790)).StatusCode);
            await AccountSteps.Expire(_host, org);
            // After Expire, even the correct code is refused.
            Assert.Equal(404, (await Profile.VerifyTwoFactorEmailOtp(org.Id, 135790)).StatusCode);
        }

        [Fact]
        public async Task Two_factor_by_phone_is_enabled_with_the_stored_otp()
        {
            var org = await _host.Organisation("phone@profile.test");
            Assert.Equal((200, "Otp sent."), ((await Profile.GenerateTwoFactorPhoneOtp(org.Id, 424242)) is var g ? (g.StatusCode, g.Title) : default));
            // No mail is checked for phone codes; the stored row for the Phone purpose holds the
            // exact value.
            Assert.Equal(424242, (await _host.Db().Otps.SingleAsync(o => o.UserId == org.Id && o.For == OtpFor.Phone)).otp);
            Assert.Equal(404, (await Profile.VerifyTwoFactorPhoneOtp(org.Id, 1)).StatusCode);
            Assert.Equal((200, "Phone verified successfully."), ((await Profile.VerifyTwoFactorPhoneOtp(org.Id, 424242)) is var v ? (v.StatusCode, v.Title) : default));
            Assert.True((await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == org.Id)).IsPhoneAuth);
            Assert.Equal(404, (await Profile.VerifyTwoFactorPhoneOtp(org.Id, 424242)).StatusCode);
        }

        [Fact]
        public async Task An_invited_staff_member_sees_role_and_firm_then_sets_a_password_once()
        {
            var org = await _host.Organisation("inv@profile.test");
            await Profile.UpdateProfile(new UpdateUserDto { Street = "1 Main St", State = "NY" }, org.Id);
            var invited = await AccountSteps.Invite(_host, org, "inv@staff.test", "Dashboard", "Case Management");
            // A fresh invitation leaves the user Pending until a password is set.
            Assert.Equal(UserStatuses.Pending, invited.Status);

            var view = await Profile.SetNewProfile(invited.Id);
            Assert.Equal((200, "Data found."), (view.StatusCode, view.Title));
            var dto = (ViewUserSetNewProfile)view.Data!;
            // Firm, street and state come from the inviting organisation, while the role is the
            // invited user's own.
            Assert.Equal(("inv@staff.test", "Role of inv@staff.test", "Owner & Co", "1 Main St", "NY"), (dto.Email, dto.RoleName, dto.FirmName, dto.Street, dto.State));
            Assert.Equal(new[] { "Case Management", "Dashboard" }, dto.Permissions.Select(p => p.Name).OrderBy(n => n));
            // Invited permissions are view-only: create, update and delete all stay false.
            Assert.All(dto.Permissions, p => Assert.True(p.IsView && !p.IsCreate && !p.IsUpdate && !p.IsDelete));

            // Activating stores the given, already encrypted password and moves the user to
            // Active.
            var set = await Profile.SetNewProfile(new SetNewProfileDto { Password = PasswordConfigurations.Encrypt("mine") }, invited.Id);
            Assert.Equal((200, "User profile activated."), (set.StatusCode, set.Title));
            var stored = await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == invited.Id);
            Assert.Equal((UserStatuses.Active, "mine"), (stored.Status, PasswordConfigurations.Decrypt(stored.Password!)));

            // Once the user is Active, both the view and the set call answer 409, so the flow runs
            // only once. An unknown id answers 404.
            Assert.Equal((409, "User is not invited."), ((await Profile.SetNewProfile(invited.Id)) is var a ? (a.StatusCode, a.Title) : default));
            Assert.Equal(409, (await Profile.SetNewProfile(new SetNewProfileDto { Password = "x" }, invited.Id)).StatusCode);
            Assert.Equal(404, (await Profile.SetNewProfile(Guid.NewGuid())).StatusCode);

            var roleless = await AccountSteps.Invite(_host, org, "norole@staff.test", "Dashboard");
            Assert.Equal(200, (await _host.Get<IRoleRepository>().DeleteRole(roleless.RoleId!.Value)).StatusCode);
            // Even with the role deleted, the view still answers 200, with a null role name and
            // the organisation's firm name.
            var nr = await Profile.SetNewProfile(roleless.Id);
            Assert.Equal((200, null, "Owner & Co"), (nr.StatusCode, (nr.Data as ViewUserSetNewProfile)?.RoleName, (nr.Data as ViewUserSetNewProfile)?.FirmName));
        }
    }
}
