/*
 * Tests registration, verification, login, login OTPs, password reset and the Me call of the auth
 * repository, checked through stored rows and the mails the fake SMTP server catches. AccountSteps
 * holds helpers shared by account test classes: it finds mails by address and subject, reads the
 * user id from the JWT in a mailed link, and ages OTPs past their validity. It also builds staff
 * through the real repositories in the order role, invitation, then profile set-up, so each staff
 * member comes with its own role named after its e-mail. Registered users get passwords already
 * run through PasswordConfigurations.Encrypt, while Login receives the plain text.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text.RegularExpressions;
using DataLayer.Configurations;
using DataLayer.Dtos.BillingDtos;
using DataLayer.Dtos.ProfileDto.ViewSetNewProfile;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Dtos.UserDto;
using DataLayer.Repository.AuthRepo;
using DataLayer.Repository.BillingRepo;
using DataLayer.Repository.ProfileRepo;
using DataLayer.Repository.RoleRepo;
using DataLayer.Repository.StaffRepo;
using GarsaLia.Configurations;
using GarsaLia.Models;
using Microsoft.EntityFrameworkCore;
using netDumbster.smtp;

namespace DataLayer.Tests
{
    public class AuthRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public AuthRepositoryTests(TestHost host) => _host = host;
        private IAuthRepository Auth => _host.Get<IAuthRepository>();
        /// <summary>
        /// The verify link prefix; LinkUser reads the token that follows it.
        /// </summary>
        private const string Verify = "https://dev.prms.test/auth/verify-account?token=";

        [Fact]
        public async Task Register_mails_a_verify_link_resend_and_verify_activate_the_account()
        {
            // The password is passed through Encrypt before registering, and Login later gets the
            // plain "pw".
            var user = new User { FirstName = "Rita", LastName = "Reg", Email = "rita@reg.test", Password = PasswordConfigurations.Encrypt("pw") };
            var resp = await Auth.RegisterUser(user);
            Assert.Equal((200, "User registered successfully."), (resp.StatusCode, resp.Title));

            var db = _host.Db();
            var stored = await db.Users.AsNoTracking().Include(u => u.userRole).SingleAsync(u => u.Email == "rita@reg.test");
            // A self-registered user gets the organization role but stays Inactive until the
            // account is verified.
            Assert.Equal(("organization", UserStatuses.Inactive), (stored.userRole!.Name, stored.Status));
            var placeholders = await db.PlaceHolders.Where(p => p.UserId == stored.Id).OrderBy(p => p.Name).ToListAsync();
            Assert.Equal(new[] { "Case No", "Name" }, placeholders.Select(p => p.Name));
            // Every placeholder is a default one created by the new user itself.
            Assert.All(placeholders, p => Assert.True(p.IsDefault && p.CreatedById == stored.Id));
            var body = AccountSteps.Body(AccountSteps.Mail(_host, "rita@reg.test", "Welcome to GarsaLia"));
            Assert.Contains("Hey Rita,", body);
            // The welcome link's token carries the new user's id in its "Id" claim.
            Assert.Equal(stored.Id, AccountSteps.LinkUser(body, Verify));

            // A duplicate e-mail is refused with 409, and the stored row count stays at one.
            var dup = await Auth.RegisterUser(new User { FirstName = "X", Email = "rita@reg.test", Password = "p" });
            Assert.Equal((409, "This email has already been taken."), (dup.StatusCode, dup.Title));
            Assert.Equal(1, await _host.Db().Users.CountAsync(u => u.Email == "rita@reg.test"));

            var sent = _host.Smtp.ReceivedEmailCount;
            // A resend adds exactly one mail.
            Assert.Equal(200, (await Auth.ResendEmail(new ResendEmailDto { Email = "rita@reg.test" })).StatusCode);
            Assert.Equal(sent + 1, _host.Smtp.ReceivedEmailCount);
            // Every welcome mail, both the first and the resent one, links to the same user.
            Assert.All(AccountSteps.Bodies(_host, "rita@reg.test", "Welcome to GarsaLia"), b => Assert.Equal(stored.Id, AccountSteps.LinkUser(b, Verify)));
            Assert.Equal(404, (await Auth.ResendEmail(new ResendEmailDto { Email = "nobody@reg.test" })).StatusCode);

            // "is var v" always matches; it only turns the awaited response into a tuple inside
            // the expression, so the default branch is never used.
            Assert.Equal((200, "Account activated successfully."), ((await Auth.VerifyAccount(stored.Id)) is var v ? (v.StatusCode, v.Title) : default));
            Assert.Equal(UserStatuses.Active, (await _host.Db().Users.FindAsync(stored.Id))!.Status);
            // Verifying an already active account answers 403 and leaves it active.
            Assert.Equal((403, "Account already activated."), ((await Auth.VerifyAccount(stored.Id)) is var w ? (w.StatusCode, w.Title) : default));

            var file = Path.GetTempFileName();
            await File.WriteAllTextAsync(file, "<p>[[username]]</p>");
            // GetEmailTemplate returns the file text unchanged, with the [[username]] token still
            // in place.
            Assert.Equal("<p>[[username]]</p>", Auth.GetEmailTemplate(file));
        }

        [Fact]
        public async Task Login_checks_the_password_the_main_account_and_lets_staff_in()
        {
            var org = await _host.Organisation("lo@login.test");
            // The e-mail is given in a different case, so the lookup ignores case; Data carries
            // the User entity.
            var ok = await Auth.Login(new LoginUserDto { Email = "LO@login.test", Password = "secret" });
            Assert.Equal((200, "User retrieved successfully."), (ok.StatusCode, ok.Title));
            Assert.Equal(org.Id, ((User)ok.Data!).Id);
            // A wrong password gives 403, while an unknown e-mail gives 404.
            Assert.Equal(403, (await Auth.Login(new LoginUserDto { Email = "lo@login.test", Password = "wrong" })).StatusCode);
            Assert.Equal(404, (await Auth.Login(new LoginUserDto { Email = "none@login.test", Password = "secret" })).StatusCode);

            // Staff is active only after SetNewProfile, and it logs in with the password set
            // there.
            var staff = await AccountSteps.Staff(_host, org, "st@login.test", "staffpw");
            var staffLogin = await Auth.Login(new LoginUserDto { Email = "st@login.test", Password = "staffpw" });
            Assert.Equal(200, staffLogin.StatusCode);
            // A staff login returns the staff user, whose role is named "staff".
            Assert.Equal(("staff", staff.Id), (((User)staffLogin.Data!).userRole!.Name, ((User)staffLogin.Data!).Id));

            Assert.Equal(200, (await Auth.RegisterUser(new User { FirstName = "U", Email = "un@login.test", Password = PasswordConfigurations.Encrypt("pw") })).StatusCode);
            var unverified = await Auth.Login(new LoginUserDto { Email = "un@login.test", Password = "pw" });
            // A registered but unverified account gets 409 even with the right password.
            Assert.Equal((409, "Account unverified! Please verify your account."), (unverified.StatusCode, unverified.Title));
        }

        [Fact]
        public async Task Only_the_latest_login_otp_is_valid()
        {
            var org = await _host.Organisation("otp@login.test");
            // A null code is rejected with 403 before any code has been generated.
            Assert.Equal(403, (await Auth.validateOtp(org, null!)).StatusCode);
            Assert.Equal((200, "Otp Code sent successfully."), ((await Auth.GenerateOtp(org, 111111)) is var r ? (r.StatusCode, r.Title) : default));
            Assert.Equal(200, (await Auth.GenerateOtp(org, 222222)).StatusCode);
            Assert.Contains(AccountSteps.Bodies(_host, "otp@login.test", "GarsaLia's OTP Code"), b => b.Contains("222222"));
            // Both generated codes stay stored as login OTP rows; the second mail carries 222222.
            Assert.Equal(2, await _host.Db().Otps.CountAsync(o => o.UserId == org.Id && o.For == OtpFor.Login));

            // The older code is refused even though its row still exists, so only the latest
            // counts.
            Assert.Equal(403, (await Auth.validateOtp(org, "111111")).StatusCode);
            Assert.Equal((200, "Otp code verified successfully."), ((await Auth.validateOtp(org, "222222")) is var v ? (v.StatusCode, v.Title) : default));
            // The latest code works once, and reusing it is refused.
            Assert.Equal(403, (await Auth.validateOtp(org, "222222")).StatusCode);
            Assert.Equal(200, (await Auth.GenerateOtp(org, 333333)).StatusCode);
            // Ages the fresh code past Otp.ValidMinutes, so the code that would otherwise be valid
            // is refused.
            await AccountSteps.Expire(_host, org);
            Assert.Equal(403, (await Auth.validateOtp(org, "333333")).StatusCode);
        }

        [Fact]
        public async Task Reset_password_mails_an_otp_and_the_right_otp_sets_the_new_password()
        {
            var org = await _host.Organisation("reset@pw.test");
            // An unknown e-mail gives 404. An account that registered but never verified gets 409
            // instead of a code.
            Assert.Equal(404, (await Auth.ResetPassword("nobody@pw.test", 1234)).StatusCode);
            Assert.Equal(200, (await Auth.RegisterUser(new User { FirstName = "I", Email = "inactive@pw.test", Password = "p" })).StatusCode);
            Assert.Equal((409, "Please activate your account first."), ((await Auth.ResetPassword("inactive@pw.test", 1234)) is var i ? (i.StatusCode, i.Title) : default));

            Assert.Equal(200, (await Auth.ResetPassword("reset@pw.test", 1111)).StatusCode);
            // Upper case in the address still finds the account; the second request mails 4321.
            Assert.Equal(200, (await Auth.ResetPassword("RESET@pw.test", 4321)).StatusCode);
            Assert.Contains(AccountSteps.Bodies(_host, "reset@pw.test", "Reset GarsaLia's Password"), b => b.Contains("4321"));

            var dto = new ResetPasswordDto { Email = "reset@pw.test", OtpCode = "1111", Password = PasswordConfigurations.Encrypt("newpw") };
            // 1111 was superseded by 4321, so it no longer matches.
            Assert.Equal((404, "Otp not matched."), ((await Auth.VerifyResetPasswordOtp(dto)) is var w ? (w.StatusCode, w.Title) : default));
            dto.OtpCode = "4321";
            Assert.Equal((200, "Password updated successfully."), ((await Auth.VerifyResetPasswordOtp(dto)) is var r ? (r.StatusCode, r.Title) : default));
            // The confirmation mail greets the organisation by its first name.
            Assert.Contains("Hey Olga,", AccountSteps.Body(AccountSteps.Mail(_host, "reset@pw.test", "GarsaLia's Password Reset Successfull")));
            // A successful reset removes the user's reset OTP rows.
            Assert.False(await _host.Db().Otps.AnyAsync(o => o.UserId == org.Id && o.For == OtpFor.ResetPassword));
            Assert.Equal(200, (await Auth.Login(new LoginUserDto { Email = "reset@pw.test", Password = "newpw" })).StatusCode);
            // The same dto fails afterwards, because its OTP row is gone.
            Assert.Equal(404, (await Auth.VerifyResetPasswordOtp(dto)).StatusCode);
            Assert.Equal(200, (await Auth.ResetPassword("reset@pw.test", 5678)).StatusCode);
            // A new code aged past its validity is refused like a wrong one.
            await AccountSteps.Expire(_host, org);
            dto.OtpCode = "5678";
            Assert.Equal((404, "Otp not matched."), ((await Auth.VerifyResetPasswordOtp(dto)) is var x ? (x.StatusCode, x.Title) : default));
        }

        [Fact]
        public async Task Me_gives_the_user_with_role_permissions_and_whether_the_organisation_paid()
        {
            var org = await _host.Organisation("me@me.test");
            var me = await Auth.Me(org.Id);
            Assert.Equal((200, "Package is subscribed."), (me.StatusCode, me.Title));
            var json = TestHost.Json(me.Data);
            // An organisation that never paid reports isPaid false, with a 200 response.
            Assert.False((bool)json["isPaid"]!);
            Assert.Equal(("me@me.test", "Owner & Co", "organization"), ((string)json["user"]!["Email"]!, (string)json["user"]!["FirmName"]!, (string)json["user"]!["KeyRole"]!));
            // Organisations carry KeyRole "organization" and a null userRole; only staff roles are
            // expanded.
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, json["user"]!["userRole"]!.Type);

            var staff = await AccountSteps.Staff(_host, org, "st@me.test", "pw", "Process Reports", "Billing & Invoicing");
            _host.Stripe.ApproveCharges = true;
            await _host.SaveStripeKeys();
            var plan = new SubscribePlanDto { PlanId = (await _host.Db().Packages.FirstAsync()).Id, CardNumber = "4242424242424242", ExpirationDate = "12/30", Cvv = "123", CardHolderName = "Olga Owner", Country = "US", State = "NY", City = "NYC", Address1 = "1 Main St" };
            Assert.Equal(200, (await _host.Get<IBillingRepository>().ChoosePlan(plan, staff.Id, CancellationToken.None)).StatusCode);

            // The staff member's isPaid follows the organisation's payment.
            var staffMe = TestHost.Json((await Auth.Me(staff.Id)).Data);
            Assert.True((bool)staffMe["isPaid"]!);
            Assert.Equal(("staff", "Role of st@me.test"), ((string)staffMe["user"]!["KeyRole"]!, (string)staffMe["user"]!["userRole"]!["RoleName"]!));
            Assert.Equal(new[] { "Billing & Invoicing", "Process Reports" }, staffMe["user"]!["userRole"]!["viewPermissionDtos"]!.Select(p => (string)p["ServiceName"]!).OrderBy(n => n));
            // The permissions made by AccountSteps.Role grant viewing only, never creating.
            Assert.All(staffMe["user"]!["userRole"]!["viewPermissionDtos"]!, p => Assert.True((bool)p["IsView"]! && !(bool)p["IsCreate"]!));
            // Moving the organisation's end date a minute into the past turns the staff member's
            // isPaid false.
            await _host.Db().Payments.Where(p => p.UserId == org.Id).ExecuteUpdateAsync(p => p.SetProperty(x => x.EndDate, DateTime.Now.AddMinutes(-1)));
            Assert.False((bool)TestHost.Json((await Auth.Me(staff.Id)).Data)["isPaid"]!);

            Assert.Equal(200, (await Auth.RegisterUser(new User { FirstName = "I", Email = "inactive@me.test", Password = "p" })).StatusCode);
            // Me refuses an unverified, inactive account with 401.
            Assert.Equal(401, (await Auth.Me((await _host.Db().Users.SingleAsync(u => u.Email == "inactive@me.test")).Id)).StatusCode);
        }
    }

    /// <summary>Steps of the account jobs that several account test classes share.</summary>
    internal static class AccountSteps
    {
        /// <summary>The mail to that address with that subject (the fake server keeps no order).</summary>
        public static SmtpMessage Mail(TestHost host, string to, string subject) =>
            host.Smtp.ReceivedEmail.Single(m => m.ToAddresses.Any(a => a.Address == to) && m.Headers["Subject"] == subject);

        /// <summary>
        /// All matching bodies, so a test can look for a code among several mails.
        /// </summary>
        public static string[] Bodies(TestHost host, string to, string subject) =>
            host.Smtp.ReceivedEmail.Where(m => m.ToAddresses.Any(a => a.Address == to) && m.Headers["Subject"] == subject).Select(Body).ToArray();

        /// <summary>
        /// The body is taken from the first message part.
        /// </summary>
        public static string Body(SmtpMessage mail) => mail.MessageParts[0].BodyData;

        /// <summary>Makes the user's OTPs a minute older than they stay valid.</summary>
        public static Task Expire(TestHost host, User user) => host.Db().Otps.Where(o => o.UserId == user.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.CreatedAt, o => o.CreatedAt.AddMinutes(-Otp.ValidMinutes - 1)));

        /// <summary>The user id in the token of the link that starts with prefix.</summary>
        public static Guid LinkUser(string body, string prefix)
        {
            // Captures the token after the prefix as word characters, hyphens and dots, which
            // covers a JWT's dotted segments. With no match the group is empty and reading the
            // token fails.
            var token = Regex.Match(body, Regex.Escape(prefix) + @"([\w\-\.]+)").Groups[1].Value;
            // ReadJwtToken only decodes the token; it checks no signature, which is enough to read
            // the claim.
            return Guid.Parse(new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.First(c => c.Type == "Id").Value);
        }

        /// <summary>A role of the organisation, made through RoleRepository, viewing the named services.</summary>
        public static async Task<Role> Role(TestHost host, User org, string name, params string[] services)
        {
            // Only organization-type services count, looked up by name.
            var ids = await host.Db().AppServices.Where(s => services.Contains(s.Name) && s.AppServiceType == AppServiceType.organization).Select(s => s.Id).ToListAsync();
            // Every named service must exist, so a misspelled name fails here instead of quietly
            // giving fewer permissions.
            Assert.Equal(services.Length, ids.Count);
            Assert.Equal(200, (await host.Get<IRoleRepository>().CreateRole(new CreateRoleDto { RoleName = name, AppServices = ids }, org.Id)).StatusCode);
            // Reloaded with its permissions; SingleAsync expects the role name to be unique within
            // the organisation.
            return await host.Db().Roles.AsNoTracking().Include(r => r.Permissions).SingleAsync(r => r.RoleName == name && r.UserId == org.Id);
        }

        /// <summary>A staff member invited by the organisation (Pending), with a role of its own.</summary>
        public static async Task<User> Invite(TestHost host, User org, string email, params string[] services)
        {
            var role = await Role(host, org, "Role of " + email, services);
            var dto = new AddStaffDto { FirstName = "Sam", LastName = email.Split('@')[0], Email = email, Phone = "555" + email.Length, RoleId = role.Id };
            Assert.Equal(200, (await host.Get<IStaffRepository>().AddStaff(dto, org.Id)).StatusCode);
            // Reloaded untracked to get the stored invited user with its id.
            return await host.Db().Users.AsNoTracking().SingleAsync(u => u.Email == email);
        }

        /// <summary>An invited staff member who has set a password through SetNewProfile (Active).</summary>
        public static async Task<User> Staff(TestHost host, User org, string email, string password, params string[] services)
        {
            var user = await Invite(host, org, email, services);
            // The password goes through Encrypt, matching how registration stores it, and Login
            // later takes the plain text.
            Assert.Equal(200, (await host.Get<IProfileRepository>().SetNewProfile(new SetNewProfileDto { Password = PasswordConfigurations.Encrypt(password) }, user.Id)).StatusCode);
            // Reloaded after SetNewProfile so the returned user reflects the Active status.
            return await host.Db().Users.AsNoTracking().SingleAsync(u => u.Email == email);
        }
    }
}
