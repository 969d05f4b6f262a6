/*
 * Runs the seeder again over the already seeded schema and checks that no rows are added. It then
 * checks the organisation services and the single admin user.
 */
using DataLayer.Configurations;
using DataLayer.Seeders;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Tests
{
    public class SeederTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;
        public SeederTests(TestHost host) => _host = host;

        [Fact]
        public async Task Seeding_fills_a_fresh_schema_once_and_the_admin_can_decrypt_his_password()
        {
            // TestHost made the schema from PrmsDbContext and seeded it once; this is the second run.
            async Task<int[]> Counts()
            {
                var db = _host.Db();
                // Counts, in order, app services, user roles, users, case types and packages.
                return new[] { await db.AppServices.CountAsync(), await db.UserRoles.CountAsync(), await db.Users.CountAsync(), await db.CaseTypes.CountAsync(), await db.Packages.CountAsync() };
            }
            var first = await Counts();
            Assert.Equal(new[] { 17, 4, 1, 4, 6 }, first);

            await GlobalSeeder.InitializeAsync(_host.Db());

            // A second run leaves these five counts unchanged.
            Assert.Equal(first, await Counts());
            var db = _host.Db();
            Assert.Equal(10, await db.AppServices.CountAsync(s => s.AppServiceType == AppServiceType.organization));
            Assert.True(await db.AppServices.AnyAsync(s => s.Name == "Upload & Extract Reports"));
            // SingleAsync fails unless the admin is the only user.
            var admin = await db.Users.SingleAsync();
            Assert.Equal("admin@yopmail.com", admin.Email);
            Assert.Equal("<ADMIN_PASSWORD>", PasswordConfigurations.Decrypt(admin.Password));
        }
    }
}
