/*
 * Registers the data layer on a service collection in one call. It first sets the Npgsql timestamp
 * switch, then registers the PostgreSQL context built from the "PrmsDb" connection string, the
 * AutoMapper profile and the configuration. Every service and repository below is scoped, so
 * within one scope they share a single context and resolve each other's dependencies. One example
 * is StripeAppService taking IAdminStripeRepository. Registration order does not matter, because
 * dependencies are only resolved when a service is requested.
 */
using DataLayer.Contracts;
using DataLayer.EmailConfigurations;
using DataLayer.Mapper;
using DataLayer.Repository.AdminRepo.AdminDashboardRepo;
using DataLayer.Repository.AdminRepo.AdminMembershipRepo;
using DataLayer.Repository.AdminRepo.AdminPaymentsRepo;
using DataLayer.Repository.AdminRepo.AdminProfileRepo;
using DataLayer.Repository.AdminRepo.AdminRoleRepo;
using DataLayer.Repository.AdminRepo.AdminStaffRepo;
using DataLayer.Repository.AdminRepo.AdminStripeRepo;
using DataLayer.Repository.AdminRepo.AdminSubscriberRepo;
using DataLayer.Repository.AuthRepo;
using DataLayer.Repository.BillingRepo;
using DataLayer.Repository.CaseTypes;
using DataLayer.Repository.CoverTemplateRepo;
using DataLayer.Repository.DashboardRepo;
using DataLayer.Repository.DownloadRepo;
using DataLayer.Repository.FileRepo;
using DataLayer.Repository.FinalizedDocumentsRepo;
using DataLayer.Repository.MarketingLbraryRepo;
using DataLayer.Repository.PlaceHolderRepo;
using DataLayer.Repository.PoliceTemplateRepo;
using DataLayer.Repository.PrinterPreferencesRepo;
using DataLayer.Repository.ProfileRepo;
using DataLayer.Repository.ReportRepo;
using DataLayer.Repository.RoleRepo;
using DataLayer.Repository.SearchCaseRepo;
using DataLayer.Repository.StaffRepo;
using DataLayer.Repository.UserRepo;
using DataLayer.Utils.ConfigOptions;
using DataLayer.Utils.Environment;
using DataLayer.Utils.ObjectStorage;
using DataLayer.Utils.TokenClaims;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DataLayer
{
    /// <summary>
    /// The part of a back end's start-up that joins the data layer: the context, the mapper, every
    /// repository under its interface and the services they need.
    /// </summary>
    public static class DataLayerRegistration
    {
        /// <summary>
        /// The switch is process-wide, so it also affects any other Npgsql use in the same process.
        /// It is set here, before any context has been built.
        /// </summary>
        public static IServiceCollection AddDataLayer(this IServiceCollection services, IConfiguration config)
        {
            // The code mixes DateTime.Now and DateTime.UtcNow, which Npgsql accepts only in its
            // legacy timestamp mode.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            // AddDbContext registers the context as scoped by default. Program's Get creates a new
            // scope on each call, so every Get returns a separate context and separate
            // repositories. A context from one Get never sees another's tracked entities.
            services.AddDbContext<PrmsDbContext>(options => options.UseNpgsql(config.GetConnectionString("PrmsDb")));
            services.AddAutoMapper(cfg => cfg.AddProfile<DalMappingProfile>());
            services.AddHttpContextAccessor();
            services.AddLogging();
            // The static type here is IConfiguration, so this registers IConfiguration.
            // StripeAppService's constructor takes it from this registration to read
            // "Stripe:ApiBase".
            services.AddSingleton(config);
            // Binds the section named "GoogleConfigOptions", which holds keys such as
            // GCPStorageAuthFile. Values added later by the caller, in-memory entries for example,
            // override the JSON file.
            services.Configure<GoogleConfigOptions>(config.GetSection(nameof(GoogleConfigOptions)));

            // Scoped lifetimes mean these must be resolved from a scope. Resolving them from the
            // root provider would keep one instance, and its context, for the provider's whole
            // life.
            services.AddScoped<IObjectStorageService, ObjectStorageService>();
            services.AddScoped<IEmailServices, EmailServices>();
            services.AddScoped<IJwtToken, JwtToken>();
            services.AddScoped<IMyEnvironment, MyEnvironment>();
            services.AddScoped<IStripeAppService, StripeAppService>();

            // Each interface is registered exactly once. A second registration of the same
            // interface would make the last one win when a single instance is requested.
            services.AddScoped<IUserRepository, UserRepository>();
            services.AddScoped<IAuthRepository, AuthRepository>();
            services.AddScoped<IProfileRepository, ProfileRepository>();
            services.AddScoped<IStaffRepository, StaffRepository>();
            services.AddScoped<IRoleRepository, RoleRepository>();
            services.AddScoped<IPlaceHolderRepository, PlaceHolderRepository>();
            services.AddScoped<IPoliceTemplateRepository, PoliceTemplateRepository>();
            services.AddScoped<ICoverTemplateRepository, CoverTemplateRepository>();
            services.AddScoped<IMarketingLbraryRepository, MarketingLbraryRepository>();
            services.AddScoped<IPrinterPreferencesRepository, PrinterPreferencesRepository>();
            services.AddScoped<ICaseTypeRepo, CaseTypeRepo>();
            services.AddScoped<IReportRepository, ReportRepository>();
            services.AddScoped<IFileRepo, FileRepo>();
            services.AddScoped<ISearchCaseRepo, SearchCaseRepo>();
            services.AddScoped<IFinalizedDocumentsRepo, FinalizedDocumentsRepo>();
            services.AddScoped<IDownloadRepository, DownloadRepository>();
            services.AddScoped<IDashboardRepository, DashboardRepository>();
            services.AddScoped<IBillingRepository, BillingRepository>();
            services.AddScoped<IAdminDashboardRepository, AdminDashboardRepository>();
            services.AddScoped<IAdminSubscriberRepository, AdminSubscriberRepository>();
            services.AddScoped<IAdminMembershipRepository, AdminMembershipRepository>();
            services.AddScoped<IAdminPaymentsRepository, AdminPaymentsRepository>();
            services.AddScoped<IAdminStripeRepository, AdminStripeRepository>();
            services.AddScoped<IAdminRoleRepository, AdminRoleRepository>();
            services.AddScoped<IAdminStaffRepository, AdminStaffRepository>();
            services.AddScoped<IAdminProfileRepository, AdminProfileRepository>();
            // Returns the same collection so the call can be chained, as in
            // AddDataLayer(config).BuildServiceProvider().
            return services;
        }
    }
}
