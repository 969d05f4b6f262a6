/*
 * Maps every entity to one database through EF Core. Each DbSet names a table, and OnModelCreating
 * adds the keys and links that the conventions cannot work out. Deletes flow along the cascades
 * set there: removing a user removes its police templates, then their reports, then those reports'
 * cases with their logs, passengers, documents and notes. EnsureCreated does nothing when the
 * database already exists, so a change here only reaches databases created after it.
 */
using DataLayer.Entities;
using DataLayer.Models;
using GarsaLia.Models.PrmsUtilityDbModels;
using Microsoft.EntityFrameworkCore;

namespace GarsaLia.Models.PrmsPrmsDbContext
{
    /// <summary>
    /// The database of the application. The schema is this model, created with
    /// Database.EnsureCreated() (no migrations).
    /// </summary>
    public class PrmsDbContext : DbContext
    {
        public PrmsDbContext(DbContextOptions<PrmsDbContext> options) : base(options)
        {
        }

        public DbSet<User> Users { get; set; }
        public DbSet<UserRole> UserRoles { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<AppService> AppServices { get; set; }
        public DbSet<CaseType> CaseTypes { get; set; }
        public DbSet<Package> Packages { get; set; }
        public DbSet<Payment> Payments { get; set; }
        public DbSet<BillingInfo> BillingInfos { get; set; }
        public DbSet<PaymentSetting> PaymentSettings { get; set; }
        public DbSet<PrinterPreferences> PrinterPreferences { get; set; }
        public DbSet<Otp> Otps { get; set; }
        public DbSet<PlaceHolder> PlaceHolders { get; set; }
        public DbSet<Coordinate> Coordinates { get; set; }
        public DbSet<PoliceTemplate> PoliceTemplates { get; set; }
        /// <summary>
        /// With nothing else naming it, the table takes this property's name, CoverTempates, so
        /// renaming the property renames the table EF expects.
        /// </summary>
        public DbSet<CoverTemplate> CoverTempates { get; set; }
        public DbSet<MarketingLibrary> MarketingLibraries { get; set; }
        public DbSet<Report> Reports { get; set; }
        public DbSet<Case> Cases { get; set; }
        public DbSet<CaseLog> CaseLogs { get; set; }
        public DbSet<CaseMarketing> CaseMarketings { get; set; }
        public DbSet<Passenger> Passengers { get; set; }

        // Supporting documents of projects (DashboardRepository.SupportingDocuments).
        public DbSet<SupportingDocument> SupportingDocuments { get; set; }
        public DbSet<Contact> Contacts { get; set; }
        public DbSet<DocumentType> DocumentTypes { get; set; }

        // Bills and costs of brands and shops (DashboardRepository.BrandsAndShops).
        public DbSet<GoogelBill> googelBills { get; set; }
        public DbSet<BillItem> BillItems { get; set; }
        public DbSet<PersonsFinancial> PersonsFinancials { get; set; }
        public DbSet<ProductFinancial> ProductFinancials { get; set; }
        public DbSet<OtherExpense> OtherExpenses { get; set; }
        public DbSet<Shop> shops { get; set; }

        // Question banks and attempts (DashboardRepository.QuestionBanks).
        public DbSet<QuestionBank> QuestionBanks { get; set; }
        public DbSet<QuestionOption> QuestionOptions { get; set; }
        public DbSet<UserOption> UserOptions { get; set; }
        public DbSet<Attempt> Attempts { get; set; }
        public DbSet<UserDetail> UserDetails { get; set; }

        /// <summary>
        /// Configures what the conventions cannot infer: the keys of the entities without an Id,
        /// and the several relationships between the same two entities (most of them to User).
        /// Ownership links (an organisation's templates, payments, roles, ...) cascade, so deleting
        /// a subscriber removes what it owns; "who did it" links (CreatedBy, UpdatedBy, AvoidedBy,
        /// a staff member's role) are set to null when that user or role goes.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<User>(b =>
            {
                // userRole, through UserRoleId, and Role, through RoleId, are separate links to
                // separate types, and only the Role link is given a delete rule.
                b.HasOne(u => u.userRole).WithMany().HasForeignKey(u => u.UserRoleId);
                // SetNull keeps a staff account when its role is deleted, and this needs RoleId to
                // be nullable.
                b.HasOne(u => u.Role).WithMany().HasForeignKey(u => u.RoleId).OnDelete(DeleteBehavior.SetNull);
                // Staff accounts of an organisation; DeleteSubscriber removes them itself.
                b.HasMany(u => u.Children).WithOne().HasForeignKey(u => u.ParentId);
                // From here on, each line is an owner link that cascades. Deleting a user deletes
                // its payments, its billing row, its police and cover templates, and its marketing
                // files.
                b.HasMany(u => u.payments).WithOne(p => p.User).HasForeignKey(p => p.UserId).OnDelete(DeleteBehavior.Cascade);
                // HasForeignKey<BillingInfo> makes BillingInfo the dependent side of this
                // one-to-one link. Because UserId is also its key, a user has at most one billing
                // row.
                b.HasOne(u => u.Billing).WithOne().HasForeignKey<BillingInfo>(bi => bi.UserId).OnDelete(DeleteBehavior.Cascade);
                b.HasMany(u => u.policeTemplates).WithOne(t => t.User).HasForeignKey(t => t.UserId).OnDelete(DeleteBehavior.Cascade);
                b.HasMany(u => u.CoverTempates).WithOne().HasForeignKey(t => t.UserId).OnDelete(DeleteBehavior.Cascade);
                b.HasMany(u => u.MarketingLibraries).WithOne(m => m.User).HasForeignKey(m => m.UserId).OnDelete(DeleteBehavior.Cascade);
            });

            // A role goes with the organisation that owns it, and the role's permissions go with
            // the role.
            modelBuilder.Entity<Role>(b =>
            {
                // The organisation that owns the role (not the users holding it: User.Role).
                b.HasOne(r => r.User).WithMany().HasForeignKey(r => r.UserId).OnDelete(DeleteBehavior.Cascade);
                b.HasMany(r => r.Permissions).WithOne().HasForeignKey(p => p.RoleId).OnDelete(DeleteBehavior.Cascade);
            });

            // AppServiceId is a non-nullable Guid, so this link is required. With no OnDelete
            // given, EF uses Cascade for required links, so deleting an app service deletes its
            // permissions.
            modelBuilder.Entity<Permission>()
                .HasOne(p => p.AppService).WithMany().HasForeignKey(p => p.AppServiceId);

            // This link is required in the same way, so by default deleting a package deletes its
            // payments.
            modelBuilder.Entity<Payment>()
                .HasOne(p => p.Package).WithMany().HasForeignKey(p => p.PackageId);

            // One row per user.
            modelBuilder.Entity<BillingInfo>(b =>
            {
                b.HasKey(bi => bi.UserId);
                // EF never generates this key, so the caller must set UserId to the user's id
                // before adding the row. A second row for the same user clashes on the key.
                b.Property(bi => bi.UserId).ValueGeneratedNever();
            });
            modelBuilder.Entity<PrinterPreferences>(b =>
            {
                b.HasKey(p => p.UserId);
                b.Property(p => p.UserId).ValueGeneratedNever();
            });

            modelBuilder.Entity<PlaceHolder>(b =>
            {
                b.HasOne(p => p.CreatedBy).WithMany().HasForeignKey(p => p.CreatedById).OnDelete(DeleteBehavior.SetNull);
                b.HasMany(p => p.Coordinates).WithOne(c => c.PlaceHolder).HasForeignKey(c => c.PlaceHolderId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<PoliceTemplate>(b =>
            {
                b.HasOne(t => t.CreatedBy).WithMany().HasForeignKey(t => t.CreatedById).OnDelete(DeleteBehavior.SetNull);
                b.HasOne(t => t.UpdatedBy).WithMany().HasForeignKey(t => t.UpdatedById).OnDelete(DeleteBehavior.SetNull);
                // Coordinates cascade from three parents: placeholder, police template and cover
                // template. A coordinate is deleted when any one of them is, and the nullable
                // PoliceTemplateId lets it belong to a cover template instead.
                b.HasMany(t => t.Coordinates).WithOne().HasForeignKey(c => c.PoliceTemplateId).OnDelete(DeleteBehavior.Cascade);
                b.HasMany(t => t.Reports).WithOne(r => r.PoliceTemplate).HasForeignKey(r => r.PoliceTemplateId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<CoverTemplate>(b =>
            {
                b.HasOne(t => t.CreatedBy).WithMany().HasForeignKey(t => t.CreatedById).OnDelete(DeleteBehavior.SetNull);
                b.HasOne(t => t.UpdatedBy).WithMany().HasForeignKey(t => t.UpdatedById).OnDelete(DeleteBehavior.SetNull);
            });
            // Coordinate has no navigation to CoverTemplate, so the link is declared from this
            // side with HasOne<CoverTemplate>(), binding CoverTemplateId to
            // CoverTemplate.Coordinates.
            modelBuilder.Entity<Coordinate>()
                .HasOne<CoverTemplate>().WithMany(t => t.Coordinates).HasForeignKey(c => c.CoverTemplateId).OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<MarketingLibrary>(b =>
            {
                b.HasOne(m => m.CreatedBy).WithMany().HasForeignKey(m => m.CreatedById).OnDelete(DeleteBehavior.SetNull);
                b.HasOne(m => m.UpdatedBy).WithMany().HasForeignKey(m => m.UpdatedById).OnDelete(DeleteBehavior.SetNull);
            });

            modelBuilder.Entity<Report>(b =>
            {
                // Deleting the avoiding user only clears AvoidedById. The report's cases go with
                // the report.
                b.HasOne(r => r.AvoidedBy).WithMany().HasForeignKey(r => r.AvoidedById).OnDelete(DeleteBehavior.SetNull);
                b.HasMany(r => r.Cases).WithOne(c => c.Report).HasForeignKey(c => c.ReportId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<Case>(b =>
            {
                // CreatedBy, which the upload sets to the uploader's id, is the key of the User
                // navigation; a deleted uploader's cases stay.
                b.HasOne(c => c.User).WithMany().HasForeignKey(c => c.CreatedBy).OnDelete(DeleteBehavior.SetNull);
                // Deleting a case type or a cover template keeps its cases and only clears
                // CaseTypeId or CoverTemplateId.
                b.HasOne(c => c.CaseType).WithMany().HasForeignKey(c => c.CaseTypeId).OnDelete(DeleteBehavior.SetNull);
                b.HasOne(c => c.CoverTemplate).WithMany().HasForeignKey(c => c.CoverTemplateId).OnDelete(DeleteBehavior.SetNull);
                // Deleting a case deletes its logs, marketing links, passengers and documents. The
                // documents' notes then go through the Document link below.
                b.HasMany(c => c.CaseLogs).WithOne().HasForeignKey(l => l.CaseId).OnDelete(DeleteBehavior.Cascade);
                b.HasMany(c => c.CaseMarketings).WithOne().HasForeignKey(m => m.CaseId).OnDelete(DeleteBehavior.Cascade);
                b.HasMany(c => c.Passengers).WithOne().HasForeignKey(p => p.CaseId).OnDelete(DeleteBehavior.Cascade);
                b.HasMany(c => c.Documents).WithOne().HasForeignKey(d => d.CaseId).OnDelete(DeleteBehavior.Cascade);
            });

            // Unlike Case.CreatedBy, a log's author link cascades, so deleting a user deletes the
            // log entries they wrote on any case.
            modelBuilder.Entity<CaseLog>()
                .HasOne(l => l.User).WithMany().HasForeignKey(l => l.UserId).OnDelete(DeleteBehavior.Cascade);

            // A marketing library is attached to a case once.
            modelBuilder.Entity<CaseMarketing>(b =>
            {
                // The pair is the key, so linking the same library to one case twice fails on
                // insert.
                b.HasKey(m => new { m.CaseId, m.MarketingLibraryId });
                // Only a real delete of a library removes these links; IsDeleted leaves them.
                b.HasOne<MarketingLibrary>().WithMany().HasForeignKey(m => m.MarketingLibraryId).OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<Document>()
                .HasMany(d => d.Notes).WithOne().HasForeignKey(n => n.DocumentId).OnDelete(DeleteBehavior.Cascade);

            // DashboardRepository.SupportingDocuments
            modelBuilder.Entity<SupportingDocument>()
                .HasOne(sd => sd.Project).WithMany().HasForeignKey(sd => sd.ProjectId);
            // The key is named Identity, which the Id convention does not find, so it is set here.
            modelBuilder.Entity<Contact>().HasKey(c => c.Identity);

            // DashboardRepository.BrandsAndShops
            modelBuilder.Entity<BillItem>(b =>
            {
                b.HasOne(i => i.Bill).WithMany(bill => bill.BillItems).HasForeignKey(i => i.BillId);
                b.HasOne(i => i.Unit_Type).WithMany().HasForeignKey(i => i.UnitTypeId);
            });
            modelBuilder.Entity<Shop>()
                .HasOne(s => s.Brand).WithMany().HasForeignKey(s => s.BrandId);

            // DashboardRepository.QuestionBanks
            modelBuilder.Entity<QuestionBank>().HasKey(q => q.QId);
            // Neither QId nor OptionId fits the Id or TypeName-plus-Id convention, so both keys
            // are set by hand. QuestionBankId is a non-nullable int, so the link is required, and
            // deleting a question deletes its options by default cascade.
            modelBuilder.Entity<QuestionOption>(b =>
            {
                b.HasKey(o => o.OptionId);
                b.HasOne(o => o.QuestionBank).WithMany().HasForeignKey(o => o.QuestionBankId);
            });
            modelBuilder.Entity<Attempt>().HasKey(a => a.AttemptId);
            // An option is chosen once per attempt.
            modelBuilder.Entity<UserOption>(b =>
            {
                // Keying on the pair lets each option appear once per attempt but in many
                // attempts. Both links are required, so deleting an attempt or an option deletes
                // these rows by default.
                b.HasKey(uo => new { uo.AttemptId, uo.OptionId });
                b.HasOne(uo => uo.Attempt).WithMany().HasForeignKey(uo => uo.AttemptId);
                b.HasOne(uo => uo.Option).WithMany().HasForeignKey(uo => uo.OptionId);
            });
        }
    }
}
