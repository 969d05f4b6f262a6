/*
 * Covers two admin settings. Package prices are listed, grouped under basic and pro, and updated
 * as a batch that takes effect only when every package id in it exists. The Stripe key pair is
 * stored as a single row, created on the first save and overwritten after that. Checks read the
 * database directly as well as the repository output.
 */
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Models;
using DataLayer.Repository.AdminRepo.AdminMembershipRepo;
using DataLayer.Repository.AdminRepo.AdminStripeRepo;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class AdminSettingsTests : IClassFixture<TestHost>
    {
        /// <summary>
        /// Ids of the two seeded packages named Start Up; the repricing test changes only these.
        /// </summary>
        private static readonly Guid StartUpMonthly = Guid.Parse("86364348-2ab3-47e6-a165-021d07294822");
        private static readonly Guid StartUpYearly = Guid.Parse("e3ada236-acf3-4758-b987-79229b29290b");
        private readonly TestHost _host;
        public AdminSettingsTests(TestHost host) => _host = host;

        [Fact]
        public async Task An_admin_lists_the_packages_and_reprices_them_all_or_none()
        {
            var repo = _host.Get<IAdminMembershipRepository>();

            var list = TestHost.Json((await repo.ViewAllPackages()).Data);
            // Each group lists three packages, and the amounts are sorted here before comparison.
            Assert.Equal(new[] { 9m, 29m, 102m }, list["basic"]!.Select(p => (decimal)p["Amount"]!).Order());
            Assert.Equal(new[] { 19m, 49m, 199m }, list["pro"]!.Select(p => (decimal)p["Amount"]!).Order());

            var resp = await repo.Updatepackage(new() { new() { PackageId = StartUpMonthly, Amount = 11.5m }, new() { PackageId = StartUpYearly, Amount = 115m } });
            Assert.Equal((200, "Prices updated successfully."), (resp.StatusCode, resp.Title));
            // Reads the Start Up packages straight from the database, sorted by amount, without
            // going through the repository.
            async Task<decimal[]> Prices() => await _host.Db().Packages.Where(p => p.PackageName == "Start Up").OrderBy(p => p.Amount).Select(p => p.Amount).ToArrayAsync();
            Assert.Equal(new[] { 11.5m, 115m }, await Prices());
            Assert.Contains(11.5m, TestHost.Json((await repo.ViewAllPackages()).Data)["basic"]!.Select(p => (decimal)p["Amount"]!));

            var unknown = Guid.NewGuid();
            // The batch names one known and one unknown package: the 404 names the unknown id, and
            // the known package keeps 11.5 instead of taking 1.
            var bad = await repo.Updatepackage(new() { new() { PackageId = StartUpMonthly, Amount = 1m }, new() { PackageId = unknown, Amount = 2m } });
            Assert.Equal((404, $"Package with PackageId {unknown} not found."), (bad.StatusCode, bad.Title));
            Assert.Equal(new[] { 11.5m, 115m }, await Prices());
        }

        [Fact]
        public async Task The_stripe_keys_are_created_once_then_updated()
        {
            var repo = _host.Get<IAdminStripeRepository>();
            // No key row exists yet in this class's host, so GetSettings carries no data.
            Assert.Null((await repo.GetSettings()).Data);

            var created = await repo.CreateOrUpdateSettings(new StripeSettingsDto { PublicKey = "pk_1", SecretKey = "sk_1" });
            Assert.Equal((200, "Settings saved successfully."), (created.StatusCode, created.Title));
            // A separately resolved repository updates the existing row rather than adding one, as
            // the SingleAsync below confirms.
            Assert.Equal(200, (await _host.Get<IAdminStripeRepository>().CreateOrUpdateSettings(new StripeSettingsDto { PublicKey = "pk_2", SecretKey = "sk_2" })).StatusCode);

            var stored = await _host.Db().PaymentSettings.AsNoTracking().SingleAsync();
            Assert.Equal(("pk_2", "sk_2"), (stored.PublicKey, stored.SecretKey));
            var got = Assert.IsType<PaymentSetting>((await _host.Get<IAdminStripeRepository>().GetSettings()).Data);
            Assert.Equal((stored.Id, "pk_2"), (got.Id, got.PublicKey));
        }
    }
}
