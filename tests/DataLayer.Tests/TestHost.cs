using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using DataLayer.Configurations;
using DataLayer.Repository.AdminRepo.AdminStripeRepo;
using DataLayer.Repository.AuthRepo;
using DataLayer.Seeders;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using netDumbster.smtp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Stubs;

namespace DataLayer.Tests
{
    /// <summary>
    /// What a web layer's start-up would do, for one test class: a fresh database made from the
    /// context and seeded, the stand-ins and a fake SMTP server, all joined by AddDataLayer.
    /// </summary>
    public sealed class TestHost : IAsyncLifetime
    {
        // The storage client finds the stand-in through a process-wide variable, so one serves all.
        public static readonly StorageStub Storage = StorageStub.Start();
        private static readonly string StorageKeyFile = StartStorage();
        private readonly List<IServiceScope> _scopes = new();

        public StripeStub Stripe { get; } = StripeStub.Start();
        public SimpleSmtpServer Smtp { get; } = SimpleSmtpServer.Start();
        public IConfiguration Config { get; }
        public ServiceProvider Services { get; }

        public TestHost()
        {
            var database = new NpgsqlConnectionStringBuilder(
                System.Environment.GetEnvironmentVariable("ConnectionStrings__PrmsDb")
                ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=prms")
            { Database = "prms_test_" + Guid.NewGuid().ToString("N") };
            Config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:PrmsDb"] = database.ConnectionString,
                ["GoogleConfigOptions:GCPStorageAuthFile"] = StorageKeyFile,
                ["GoogleConfigOptions:GoogleCloudStorageBucketName"] = "prms-private",
                ["GoogleConfigOptions:GoogleCloudStoragePublicBucketName"] = "prms-public",
                ["Email:Host"] = "127.0.0.1",
                ["Email:Port"] = Smtp.Configuration.Port.ToString(),
                ["Email:From"] = "noreply@prms.test",
                ["Email:SenderName"] = "PRMS",
                ["Jwt:Key"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                ["Jwt:Issuer"] = "prms-tests",
                ["Jwt:Audience"] = "prms-tests",
                ["Stripe:ApiBase"] = Stripe.BaseUrl,
                ["FrontApp:url"] = "https://app.prms.test/",
                ["FrontApp:devUrl"] = "https://dev.prms.test/",
                ["FrontApp:adminUrl"] = "https://admin.prms.test/",
                ["FrontApp:devAdminUrl"] = "https://devadmin.prms.test/",
            }).Build();
            Services = new ServiceCollection().AddDataLayer(Config).BuildServiceProvider();
        }

        private static string StartStorage()
        {
            System.Environment.SetEnvironmentVariable("STORAGE_EMULATOR_HOST", Storage.Host);
            return StorageStub.WriteServiceAccountKey();
        }

        /// <summary>A service from a scope of its own, as one web request would get it.</summary>
        public T Get<T>() where T : notnull
        {
            var scope = Services.CreateScope();
            _scopes.Add(scope);
            return scope.ServiceProvider.GetRequiredService<T>();
        }

        public PrmsDbContext Db() => Get<PrmsDbContext>();

        /// <summary>
        /// Puts the user of a token that GenerateToken made on the current HttpContext, as the web
        /// layer's JWT middleware does. Not async: the context must flow to the caller's awaits.
        /// </summary>
        public void SignIn(User user)
        {
            var token = Get<DataLayer.Utils.TokenClaims.IJwtToken>().GenerateToken(user);
            var principal = new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
            {
                ValidIssuer = Config["Jwt:Issuer"],
                ValidAudience = Config["Jwt:Audience"],
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Config["Jwt:Key"]!)),
            }, out _);
            Services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = principal };
        }

        /// <summary>
        /// An organisation signed up and verified through AuthRepository, as a new customer is;
        /// its password is "secret", stored encrypted as the web layer hands it on.
        /// </summary>
        public async Task<User> Organisation(string email)
        {
            var user = new User { FirstName = "Olga", LastName = "Owner", Email = email, Phone = "5550100", FirmName = "Owner & Co", Password = PasswordConfigurations.Encrypt("secret") };
            Assert.Equal(200, (await Get<IAuthRepository>().RegisterUser(user)).StatusCode);
            Assert.Equal(200, (await Get<IAuthRepository>().VerifyAccount(user.Id)).StatusCode);
            return await Db().Users.AsNoTracking().SingleAsync(u => u.Email == email);
        }

        /// <summary>The Stripe keys, saved through the admin's own job as before any payment.</summary>
        public async Task SaveStripeKeys() => Assert.Equal(200, (await Get<IAdminStripeRepository>()
            .CreateOrUpdateSettings(new() { PublicKey = "pk_test_local", SecretKey = "sk_test_local" })).StatusCode);

        /// <summary>A response's data as JSON, to read the members of anonymous and DTO types alike.</summary>
        public static JToken Json(object? data) =>
            JToken.FromObject(data!, JsonSerializer.Create(new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

        public async Task InitializeAsync()
        {
            var db = Db();
            await db.Database.EnsureCreatedAsync();
            await GlobalSeeder.InitializeAsync(db);
        }

        public async Task DisposeAsync()
        {
            await Db().Database.EnsureDeletedAsync();
            _scopes.ForEach(s => s.Dispose());
            await Services.DisposeAsync();
            Stripe.Dispose();
            Smtp.Dispose();
        }
    }
}
