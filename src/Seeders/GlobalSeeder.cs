/*
 * Fills the database with fixed lookup rows and one admin user, with InitializeAsync running each
 * step in a set order. Each seed step inserts its rows only when its table is empty and saves at
 * once, so a database that already has data keeps it on later runs. Before services are seeded,
 * one known service and its permissions are deleted if present. After seeding, old service names
 * are renamed on every run. The admin password is AES-CBC encrypted under a SHA-256-derived key,
 * with the IV stored before the ciphertext and the whole encoded as Base64.
 */
using System.Security.Cryptography;
using System.Text;
using DataLayer.Configurations;
using DataLayer.Models;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Seeders
{
    public static class GlobalSeeder
    {
        /// <summary>
        /// SHA-256 always yields 32 bytes, which is a valid AES-256 key whatever the length of the
        /// source string; the static readonly field computes it once, when the type is first used.
        /// </summary>
        private static readonly byte[] encryptionKey = HashKeyTo256Bits(Encoding.UTF8.GetBytes("<ENCRYPTION_KEY>"));

        /// <summary>
        /// Roles must be seeded before users, because the admin user takes the admin role's Guid.
        /// Renaming comes last, so a database seeded in this same run gets the new service names at
        /// once.
        /// </summary>
        public static async Task InitializeAsync(PrmsDbContext context)
        {
            await SeedAppServices(context);
            await SeedUserRoles(context);
            await SeedUsers(context);
            await SeedCaseTypes(context);
            await SeedPackages(context);
            await UpdateServicesNames(context);
        }

        private static async Task SeedAppServices(PrmsDbContext context)
        {
            // This Guid is not in the seed list below, so once the service is deleted, later runs
            // never add it back.
            var appServiceIdToRemove = Guid.Parse("3259E557-44B3-4815-9F32-C6D1A33C39D1");
            if (context.AppServices.Any())
            {
                var serviceToRemove = context.AppServices.FirstOrDefault(s => s.Id == appServiceIdToRemove);
                if (serviceToRemove != null)
                {
                    // The service's permission rows are deleted in the same SaveChangesAsync as
                    // the service, so no permission is left with an AppServiceId that points at
                    // the removed row.
                    var permissionsToRemove = await context.Permissions.Where(x => x.AppServiceId == serviceToRemove.Id).ToListAsync();
                    context.Permissions.RemoveRange(permissionsToRemove);
                    context.AppServices.Remove(serviceToRemove);
                    await context.SaveChangesAsync();
                }
            }

    

            // This check runs again after the removal. If the removed service was the only row,
            // the table is now empty and the full list is inserted. If any other row exists,
            // nothing is added, so new entries in this list never reach an already populated
            // database.
            if (!context.AppServices.Any())
            {
                context.AppServices.AddRange(new List<AppService>
                {
                    new AppService
                    {
                        // There are ten organization services and seven admin services.
                        // "Dashboard" appears once in each group, and AppServiceType tells the two
                        // apart. Some of these names are changed again by UpdateServicesNames.
                        Id = Guid.Parse("aaa2bc4e-91de-411b-b0bc-6d5d76a4f793"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Dashboard",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("cae914ca-5550-4060-90d6-e8b75d923534"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Upload Police Report",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("53c92a66-54e3-4b6b-af26-4fec53344f28"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Police Report Template",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("53c8c086-719f-4fdb-9e7f-46bae2712fca"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Cover Template",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("27c93fee-72b5-4a5f-a25a-971ac6b7377c"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Marketing Library",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("1d2b1939-c02e-4156-bd82-b8b02c8da223"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Files",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("71828914-7685-4082-9002-72253e8d8580"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Search Case",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("6d898579-d4d9-4667-be42-2087e74fbeaf"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Finalized Documents",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("e8605baa-aaf6-4d09-9aec-1a65e087286b"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Staff",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("93d2a1cd-6973-4baa-bcaf-db3026441ec8"),
                        AppServiceType = AppServiceType.organization,
                        Name = "Billing",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("add287d3-13f6-43ef-9ba7-c580bee397fd"),
                        AppServiceType = AppServiceType.admin,
                        Name = "Dashboard",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("f465350d-02b9-403c-b28e-7c640dad320a"),
                        AppServiceType = AppServiceType.admin,
                        Name = "Firms",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("add64565-5c8c-473a-8c1e-403c98f02b3e"),
                        AppServiceType = AppServiceType.admin,
                        Name = "Membership",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("ce377631-0234-4b32-b120-9d33da23ddbd"),
                        AppServiceType = AppServiceType.admin,
                        Name = "Staff Management",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("65a88bdf-566e-4c38-9ac1-bc6e9c8c06a8"),
                        AppServiceType = AppServiceType.admin,
                        Name = "Payments",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("b9fab6e6-454b-4119-8f41-81cdb15deccd"),
                        AppServiceType = AppServiceType.admin,
                        Name = "Stripe Settings",
                    },
                    new AppService
                    {
                        Id = Guid.Parse("35fcfb45-2efc-4ae9-80b7-ea15d12799b4"),
                        AppServiceType = AppServiceType.admin,
                        Name = "Profile",
                    },

                });
                await context.SaveChangesAsync();
            }

        }

        private static async Task SeedUserRoles(PrmsDbContext context)
        {
            // The admin role's Guid here must match the UserRoleId that SeedUsers gives the seeded
            // admin user.
            if (!context.UserRoles.Any())
            {
                context.UserRoles.AddRange(new List<UserRole>
                {
                    new UserRole
                    {
                        Id = Guid.Parse("93d2077f-69e5-46b1-b740-d9dd42a21247"),
                        Name = "admin",
                    },
                    new UserRole
                    {
                        Id  = Guid.Parse("5851e981-6871-4a7f-bb07-7c02e762a91b"),
                        Name = "organization",
                    },
                    new UserRole
                    {
                        Id = Guid.Parse("2eca6f53-26ef-4c77-bc26-5100795501b5"),
                        Name = "staff",
                    },
                    new UserRole
                    {
                        Id = Guid.Parse("91e31ee6-f560-4245-b899-a71055142392"),
                        Name = "adminstaff",
                    },
                });
                await context.SaveChangesAsync();
            }
        }

        private static async Task SeedUsers(PrmsDbContext context)
        {
            // The admin user gets a new random Id in each database where it is seeded. Encrypt
            // uses a fresh IV every time, so the same password gives different stored text on each
            // call. A password check must therefore decrypt with the same key rather than compare
            // stored strings.
            if (!context.Users.Any())
            {
                context.Users.Add(
                    new GarsaLia.Models.User
                    {
                        Id = Guid.NewGuid(),
                        FirstName = "admin",
                        Email = "admin@yopmail.com",
                        Password = Encrypt("<ADMIN_PASSWORD>"),
                        UserRoleId = Guid.Parse("93d2077f-69e5-46b1-b740-d9dd42a21247"),
                        Status = UserStatuses.Active
                    }
                );
                await context.SaveChangesAsync();
            }
        }

        private static async Task SeedCaseTypes(PrmsDbContext context)
        {
            // The fixed Guids keep case-type Ids the same across databases seeded by this code.
            if (!context.CaseTypes.Any())
            {
                context.CaseTypes.AddRange(new List<CaseType>
                {
                    new CaseType
                    {
                        Id = Guid.Parse("C59180BC-5721-43AE-B826-F385225696D0"),
                        Name = "driver",
                    },
                    new CaseType
                    {
                        Id  = Guid.Parse("6E1556F9-615C-4160-9B01-B5D49420A8F3"),
                        Name = "owner",
                    },
                    new CaseType
                    {
                        Id = Guid.Parse("1DB835B5-985A-489B-AEB3-345A2914FC5E"),
                        Name = "passenger",
                    },
                    new CaseType
                    {
                        Id = Guid.Parse("4DE19087-8CF9-4298-8EC1-B7527A9B6B7E"),
                        Name = "pedestrian",
                    },
                });
                await context.SaveChangesAsync();
            }
        }

        private static async Task SeedPackages(PrmsDbContext context)
        {
            // Three package names each get one Monthly and one Yearly row, so a plan is found by
            // its name and PackageType together, not by its name alone.
            if (!context.Packages.Any())
            {
                context.Packages.AddRange(new List<Package>
                {
                    new Package
                    {
                        Id = Guid.Parse("86364348-2ab3-47e6-a165-021d07294822"),
                        PackageName = "Start Up",
                        Amount = 9,
                        PackageType = PackageType.Monthly
                    },
                    new Package
                    {
                        Id  = Guid.Parse("e3ada236-acf3-4758-b987-79229b29290b"),
                        PackageName = "Start Up",
                        Amount = 19,
                        PackageType = PackageType.Yearly
                    },
                    new Package
                    {
                        Id = Guid.Parse("5e071132-6130-4824-ae5a-d854b94d4f80"),
                        PackageName = "Professional",
                        Amount = 29,
                        PackageType = PackageType.Monthly
                    },
                    new Package
                    {
                        Id = Guid.Parse("4a2d6106-ac75-41b8-93d1-7fd870ba7379"),
                        PackageName = "Professional",
                        Amount = 49,
                        PackageType = PackageType.Yearly
                    },
                    new Package
                    {
                        Id = Guid.Parse("50ab7072-6bfc-411b-82be-b6f7aef119cc"),
                        PackageName = "Enterprise",
                        Amount = 102,
                        PackageType = PackageType.Monthly
                    },
                    new Package
                    {
                        Id = Guid.Parse("57136354-6f1c-43f6-ba09-9f123d487ed9"),
                        PackageName = "Enterprise",
                        Amount = 199,
                        PackageType = PackageType.Yearly
                    },

                });
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Runs on every start, not only on an empty table. It matches names exactly and
        /// case-sensitively: "Staff" becomes "User Management", but "Staff Management" is left as
        /// it is. No new name equals any old name tested later, so each service is renamed at most
        /// once, and a second run changes nothing.
        /// </summary>
        private static async Task UpdateServicesNames(PrmsDbContext context)
        {
            var appServices = await context.AppServices.ToListAsync();
            foreach (var appService in appServices)
            {
                if (appService.Name == "Cover Template")
                {
                    appService.Name = "Cover Letter Templates";
                }
                if (appService.Name == "Upload Police Report")
                {
                    appService.Name = "Upload & Extract Reports";
                }
                if (appService.Name == "Files")
                {
                    appService.Name = "Process Reports";
                }
                if (appService.Name == "Search Case")
                {
                    appService.Name = "Case Management";
                }
                if (appService.Name == "Staff")
                {
                    appService.Name = "User Management";
                }
                if (appService.Name == "Billing")
                {
                    appService.Name = "Billing & Invoicing";
                }
            }
            // The loaded services are already tracked. UpdateRange marks every one of them
            // Modified, so SaveChangesAsync writes all service rows, including ones whose names
            // did not change.
            context.UpdateRange(appServices);
            await context.SaveChangesAsync();

        }

        /// <summary>
        /// Aes.Create makes a random key and IV. Only the key is replaced, so the IV stays random
        /// for each call. The output is the IV followed by PKCS7-padded ciphertext. For example, a
        /// 5-byte password pads to one 16-byte block, giving 16 + 16 = 32 bytes, or 44 Base64
        /// characters.
        /// </summary>
        private static string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.Mode = CipherMode.CBC;
                // Setting Key does not regenerate the IV, so the IV passed here is the same one
                // written to the stream below.
                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var ms = new System.IO.MemoryStream())
                {
                    // The IV is written in the clear ahead of the ciphertext, so decryption can
                    // read the first 16 bytes back as its IV.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    // Disposing the CryptoStream writes the final padded block and closes the
                    // MemoryStream with it. ToArray still works on a closed MemoryStream, so it is
                    // read after this block ends.
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        var plainBytes = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(plainBytes, 0, plainBytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        private static byte[] HashKeyTo256Bits(byte[] key)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(key);
            }
        }
    }
}
