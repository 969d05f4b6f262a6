// The caller's part: what the web layer's start-up and a few of its requests do with the data layer.
using System.Text;
using DataLayer;
using DataLayer.Configurations;
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Dtos.BillingDtos;
using DataLayer.Repository.AdminRepo.AdminStripeRepo;
using DataLayer.Repository.AuthRepo;
using DataLayer.Repository.BillingRepo;
using DataLayer.Seeders;
using DataLayer.Utils.CustomIFormFile;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Utils.TokenClaims;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;
using Stubs;

// The stand-ins and a fake SMTP server, on loopback, in place of Google, Stripe and a mail server.
using var storage = StorageStub.Start();
using var stripe = StripeStub.Start();
using var smtp = SimpleSmtpServer.Start();
Environment.SetEnvironmentVariable("STORAGE_EMULATOR_HOST", storage.Host);

var config = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .AddEnvironmentVariables()
    .AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["GoogleConfigOptions:GCPStorageAuthFile"] = StorageStub.WriteServiceAccountKey(),
        ["Email:Port"] = smtp.Configuration.Port.ToString(),
        ["Stripe:ApiBase"] = stripe.BaseUrl,
    })
    .Build();
using var services = new ServiceCollection().AddDataLayer(config).BuildServiceProvider();
T Get<T>() where T : notnull => services.CreateScope().ServiceProvider.GetRequiredService<T>();

var db = Get<PrmsDbContext>();
await db.Database.EnsureCreatedAsync();
await GlobalSeeder.InitializeAsync(db);
Console.WriteLine($"Schema ready and seeded: {await db.AppServices.CountAsync()} app services, {await db.Packages.CountAsync()} packages.");

// The admin portal's log-in: the typed password against the stored one, then a token.
var admin = await db.Users.SingleAsync(u => u.Email == "admin@yopmail.com");
var accepted = PasswordConfigurations.Decrypt(admin.Password) == "<ADMIN_PASSWORD>";
Console.WriteLine($"Admin log-in {(accepted ? "accepted" : "refused")}; token {Get<IJwtToken>().GenerateToken(admin)[..24]}...");

var email = $"owner-{Guid.NewGuid():N}"[..14] + "@firm.example";
var registered = await Get<IAuthRepository>().RegisterUser(new User
{
    FirstName = "Olga", LastName = "Owner", Email = email, FirmName = "Owner & Co",
    Password = PasswordConfigurations.Encrypt("a-secret"),
});
Console.WriteLine($"Register {email}: {registered.StatusCode} {registered.Title}");
foreach (var mail in smtp.ReceivedEmail)
{
    var link = System.Text.RegularExpressions.Regex.Match(mail.MessageParts[0].BodyData, "href=['\"]([^'\"]*verify-account[^'\"]*)").Groups[1].Value;
    Console.WriteLine($"Mail to {mail.ToAddresses[0]}: \"{mail.Headers["Subject"]}\", verify link {link[..Math.Min(link.Length, 70)]}...");
}

// The admin saves the Stripe keys, then the organisation picks a plan. Nothing here approves the
// Stripe stand-in's charges, so it declines the payment as it declines every one, and nothing is stored.
await Get<IAdminStripeRepository>().CreateOrUpdateSettings(new StripeSettingsDto { PublicKey = "pk_test_example", SecretKey = "sk_test_example" });
var plan = await db.Packages.FirstAsync();
var payment = await Get<IBillingRepository>().ChoosePlan(new SubscribePlanDto
{
    PlanId = plan.Id, CardNumber = "4242424242424242", ExpirationDate = "12/30", Cvv = "123", CardHolderName = "Olga Owner",
    Country = "US", State = "NY", City = "Albany", Address1 = "1 Main St",
}, (await db.Users.SingleAsync(u => u.Email == email)).Id, default);
Console.WriteLine($"Plan {plan.PackageName} at $ {plan.Amount}: {payment.StatusCode} {payment.Title} (charge of {stripe.Charges.Single().Amount} cents {stripe.Charges.Single().Status})");

var objects = Get<IObjectStorageService>();
var file = new CustomFormFile(new MemoryStream(Encoding.UTF8.GetBytes("%PDF-1.4 example")), "example.pdf", "application/pdf");
IDictionary<string, object?> uploaded = await objects.CreateObject("examples", file, "example.pdf");
Console.WriteLine($"Upload: {uploaded["StatusCode"]} {uploaded["Message"]}");
Console.WriteLine($"Signed link: {await objects.GetObject("examples/example.pdf")}");
