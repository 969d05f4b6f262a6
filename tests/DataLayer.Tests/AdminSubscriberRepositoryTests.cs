/*
 * Tests the admin subscriber repository against the shared TestHost, which hands out repositories,
 * fresh database contexts, a signed-in user, a fake Stripe and a fake SMTP server. Each test
 * builds its own organisations and gives them a paid package through the billing repository where
 * needed. It adds roles and staff through their own repositories, then checks responses and stored
 * rows. All tests in the class share one host and database, so each test uses its own e-mail
 * addresses and domains to keep its rows apart from the others.
 */
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.Dtos.BillingDtos;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Repository.AdminRepo.AdminSubscriberRepo;
using DataLayer.Repository.BillingRepo;
using DataLayer.Repository.RoleRepo;
using DataLayer.Repository.StaffRepo;
using GarsaLia.Configurations;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class AdminSubscriberRepositoryTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public AdminSubscriberRepositoryTests(TestHost host) => _host = host;


        /// <summary>
        /// Gives the organisation a paid package through ChoosePlan. The Stripe keys must be saved
        /// first, because ChoosePlan answers 404 without them. ApproveCharges is reset before the
        /// status assert, so a failed charge still leaves the shared fake declining again for later
        /// tests.
        /// </summary>
        private async Task Subscribe(GarsaLia.Models.User org)
        {
            _host.Stripe.ApproveCharges = true;
            await _host.SaveStripeKeys();
            var paid = await _host.Get<IBillingRepository>().ChoosePlan(new SubscribePlanDto
            {
                PlanId = Guid.Parse("86364348-2ab3-47e6-a165-021d07294822"), CardNumber = "4242424242424242", ExpirationDate = "12/30",
                Cvv = "123", CardHolderName = "Olga Owner", Country = "US", State = "NY", City = "Albany", Address1 = "1 Main St",
            }, org.Id, CancellationToken.None);
            _host.Stripe.ApproveCharges = false;
            Assert.Equal(200, paid.StatusCode);
        }

        [Fact]
        public async Task An_admin_invites_a_subscriber_with_a_set_password_link_and_default_placeholders()
        {
            var repo = _host.Get<IAdminSubscriberRepository>();
            // AddSubscriber acts for the signed-in user, so the seeded admin is loaded untracked
            // and signed in first.
            _host.SignIn(await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Email == "admin@yopmail.com"));
            var dto = new AddSubscriberDto { FirstName = "Ivan", LastName = "Invitee", Email = "ivan@prms.test", Phone = "5550111", FirmName = "Ivan Ltd" };

            var resp = await repo.AddSubscriber(dto);

            Assert.Equal((200, "Subscriber invited successfully."), (resp.StatusCode, resp.Title));
            var db = _host.Db();
            var user = await db.Users.AsNoTracking().Include(u => u.userRole).SingleAsync(u => u.Email == dto.Email);
            // The invitee is stored with the organization role and the Invited status rather than
            // Active.
            Assert.Equal(("Ivan", "Ivan Ltd", UserStatuses.Invited, "organization"), (user.FirstName, user.FirmName, user.Status, user.userRole!.Name));
            // Inviting also makes exactly two default placeholders for the new user; sorting by
            // name keeps the check independent of insertion order.
            Assert.Equal(new[] { "Case No", "Name" }, await db.PlaceHolders.Where(p => p.UserId == user.Id && p.IsDefault).Select(p => p.Name).OrderBy(n => n).ToArrayAsync());
            // Assert.Single with a predicate fails on zero or on several matching mails, so
            // exactly one invitation went out.
            var mail = Assert.Single(_host.Smtp.ReceivedEmail, m => m.ToAddresses[0].Address == dto.Email);
            Assert.Equal("Set New Profile", mail.Headers["Subject"]);
            Assert.Contains("https://dev.prms.test/auth/set-password?token=", mail.MessageParts[0].BodyData);
            Assert.Equal(user.Email, (await repo.GetUserAsync(user.Id))!.Email);

            // Calling the method again on a user who already has the two defaults brings the count
            // to 4: it adds its placeholders again rather than skipping those already present.
            await repo.CreateDefaultPlaceHoldersForUser(user.Id);
            Assert.Equal(4, await _host.Db().PlaceHolders.CountAsync(p => p.UserId == user.Id));

            // A second invite with the same e-mail is refused with 409 and creates no second row.
            var again = await repo.AddSubscriber(dto);
            Assert.Equal((409, "This email has already been taken."), (again.StatusCode, again.Title));
            Assert.Equal(1, await _host.Db().Users.CountAsync(u => u.Email == dto.Email));

            // An admin deleted since signing in: the invite fails after the save and must leave nothing.
            _host.SignIn(new GarsaLia.Models.User { Id = Guid.NewGuid(), Email = "gone@prms.test" });
            // A fresh Guid guarantees that no stored user matches the signed-in id.
            Assert.Equal(500, (await repo.AddSubscriber(new AddSubscriberDto { FirstName = "Gus", Email = "gus@prms.test" })).StatusCode);
            Assert.False(await _host.Db().Users.AnyAsync(u => u.Email == "gus@prms.test"));
        }

        [Fact]
        public async Task Subscribers_are_listed_filtered_and_paged_with_their_expiry_and_staff()
        {
            // Both organisations share the list.test domain, so the e-mail filter "list.test"
            // below matches just these two.
            var paid = await _host.Organisation("paid@list.test");
            var unpaid = await _host.Organisation("free@list.test");
            await Subscribe(paid);
            var roleRepo = _host.Get<IRoleRepository>();
            Assert.Equal(200, (await roleRepo.CreateRole(new CreateRoleDto { RoleName = "Clerk" }, paid.Id)).StatusCode);
            var roleId = (await _host.Db().Roles.SingleAsync(r => r.UserId == paid.Id)).Id;
            Assert.Equal(200, (await _host.Get<IStaffRepository>().AddStaff(new AddStaffDto { FirstName = "Sam", LastName = "Staff", Email = "sam@list.test", Phone = "5550177", RoleId = roleId }, paid.Id)).StatusCode);
            var repo = _host.Get<IAdminSubscriberRepository>();

            // After the page index 0 and size 10, the call at 90 shows these arguments are
            // fragments of first name, last name, phone and e-mail, followed by a status; null
            // turns a filter off.
            var resp = await repo.GetAllSubscribers(Guid.Empty, 0, 10, null, null, null, "list.test", null);

            Assert.Equal((200, "Data found."), (resp.StatusCode, resp.Title));
            var page = TestHost.Json(resp.Data);
            // Two matches with a page size of 10 make one page, so there is no next page.
            Assert.Equal((2, 1, false), ((int)page["filteredItems"]!, (int)page["totalPages"]!, (bool)page["hasNextPage"]!));
            var items = page["items"]!.ToDictionary(i => (string)i["Email"]!);
            // Items are keyed by e-mail. The paid organisation is not expired and lists the staff
            // member added above.
            Assert.Equal((false, "sam@list.test"), ((bool)items[paid.Email]["isPackegeExpired"]!, (string)items[paid.Email]["StaffMembers"]![0]!["Email"]!));
            // An organisation that never paid reports an expired package and an empty staff list.
            Assert.Equal((true, 0), ((bool)items[unpaid.Email]["isPackegeExpired"]!, items[unpaid.Email]["StaffMembers"]!.Count()));

            // Page index 1 with size 1: two matches give two pages, and the second page has a
            // previous page but no next one. The upper-case "LIST.test" still matches, so the
            // e-mail filter ignores case.
            var second = TestHost.Json((await repo.GetAllSubscribers(Guid.Empty, 1, 1, null, null, null, "LIST.test", UserStatuses.Active)).Data);
            Assert.Equal((2, 2, false, true), ((int)second["filteredItems"]!, (int)second["totalPages"]!, (bool)second["hasNextPage"]!, (bool)second["hasPreviousPage"]!));
            Assert.Equal(paid.Email, (string)second["items"]![0]!["Email"]!);
            // Partial, case-insensitive fragments for name, surname, phone and e-mail must all
            // match together, leaving only the paid organisation.
            var byName = TestHost.Json((await repo.GetAllSubscribers(Guid.Empty, 0, 10, "olg", "OWN", "5550100", "paid@", UserStatuses.Active)).Data);
            Assert.Equal(paid.Id, (Guid)byName["items"]!.Single()["Id"]!);
            // A filter that matches nothing answers 404 rather than an empty page.
            Assert.Equal(404, (await repo.GetAllSubscribers(Guid.Empty, 0, 10, null, null, null, "list.test", UserStatuses.Blocked)).StatusCode);
            // Page index 5 lies past the last page of two matches and also answers 404.
            Assert.Equal(404, (await repo.GetAllSubscribers(Guid.Empty, 5, 10, null, null, null, "list.test", null)).StatusCode);
        }

        [Fact]
        public async Task An_admin_changes_a_subscribers_status_package_and_profile_then_deletes_it_with_its_staff()
        {
            // The organisation gets a paid package and one staff member, so the delete at the end
            // can be checked to remove both.
            var org = await _host.Organisation("edit@prms.test");
            await Subscribe(org);
            var roleRepo = _host.Get<IRoleRepository>();
            Assert.Equal(200, (await roleRepo.CreateRole(new CreateRoleDto { RoleName = "Clerk" }, org.Id)).StatusCode);
            var roleId = (await _host.Db().Roles.SingleAsync(r => r.UserId == org.Id)).Id;
            Assert.Equal(200, (await _host.Get<IStaffRepository>().AddStaff(new AddStaffDto { FirstName = "Sue", LastName = "Staff", Email = "sue@edit.test", RoleId = roleId }, org.Id)).StatusCode);
            var repo = _host.Get<IAdminSubscriberRepository>();
            // Reloads the payment untracked on each call, so it sees changes made through the
            // repository's own context.
            async Task<DateTime> EndDate() => (await _host.Db().Payments.AsNoTracking().SingleAsync(p => p.UserId == org.Id)).EndDate;
            var end = await EndDate();

            var status = await repo.UpdateSubscriberStatus(UserStatuses.Blocked, org.Id);
            Assert.Equal((200, "User has been Blocked"), (status.StatusCode, status.Title));
            Assert.Equal(UserStatuses.Blocked, (await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == org.Id)).Status);

            // The tuple evaluates left to right: extend by 5, then decrease with -2. The net shift
            // is 5 - 2 = 3 days, checked on the next line.
            Assert.Equal((200, "Package updated."), ((await repo.UpdateSubscriberPackage("extend", 5, org.Id)).StatusCode, (await repo.UpdateSubscriberPackage("decrease", -2, org.Id)).Title));
            Assert.Equal(end.AddDays(3), await EndDate());
            // "expire" ignores the day count and moves the end date into the past, which the
            // listing then reports as expired.
            Assert.Equal(200, (await repo.UpdateSubscriberPackage("expire", 0, org.Id)).StatusCode);
            Assert.True(await EndDate() < DateTime.UtcNow);
            Assert.True((bool)TestHost.Json((await repo.GetAllSubscribers(Guid.Empty, 0, 10, null, null, null, org.Email, null)).Data)["items"]![0]!["isPackegeExpired"]!);
            // An id with no payment row gives 409 rather than 404.
            var none = await repo.UpdateSubscriberPackage("extend", 5, Guid.NewGuid());
            Assert.Equal((409, "No package found."), (none.StatusCode, none.Title));

            // Only the fields set in the dto change. The last name, firm name and the Blocked
            // status set earlier all stay as they were.
            var profile = await repo.UpdateSubscriberProfile(new UpdateSubscriberDto { FirstName = "Olivia", City = "Boston" }, org.Id);
            Assert.Equal((200, "User updated successfully."), (profile.StatusCode, profile.Title));
            var stored = await _host.Db().Users.AsNoTracking().SingleAsync(u => u.Id == org.Id);
            Assert.Equal(("Olivia", "Boston", "Owner", "Owner & Co", UserStatuses.Blocked), (stored.FirstName, stored.City, stored.LastName, stored.FirmName, stored.Status));
            Assert.Equal(404, (await repo.UpdateSubscriberProfile(new UpdateSubscriberDto(), Guid.NewGuid())).StatusCode);

            // Deleting also removes the staff, whose ParentId is the organisation, and the
            // organisation's payments.
            var deleted = await repo.DeleteSubscriber(org.Id);
            Assert.Equal((200, "Subscriber deleted successfully."), (deleted.StatusCode, deleted.Title));
            var db = _host.Db();
            Assert.False(await db.Users.AnyAsync(u => u.Id == org.Id || u.ParentId == org.Id));
            Assert.False(await db.Payments.AnyAsync(p => p.UserId == org.Id));
            // A second delete of the same id finds nothing and answers 404.
            Assert.Equal(404, (await repo.DeleteSubscriber(org.Id)).StatusCode);
        }
    }
}
