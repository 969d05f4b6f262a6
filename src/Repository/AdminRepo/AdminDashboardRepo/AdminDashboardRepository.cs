/*
 * Builds the admin dashboard's statistics and its list of organizations from the database.
 * DashboardStats wraps GetDashboardStats in a ResponseType, and GetDashboardStats fills one
 * ViewDashboardStats by calling a helper for each section with the same type and date range. The
 * organization filter is used only for the file counts. GetAllOrganizations gives each
 * organization a status taken from its latest payment.
 */
using DataLayer.EmailConfigurations;
using DataLayer.Utils;
using DataLayer.Utils.ObjectStorage;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarsaLia.Models;
using System.Net.Http;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.Dashboard;
using Microsoft.AspNetCore.Http;
namespace DataLayer.Repository.AdminRepo.AdminDashboardRepo
{
    public partial class AdminDashboardRepository : IAdminDashboardRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IEmailServices _emailServices;
        private readonly IObjectStorageService _objectStorageService;
        public AdminDashboardRepository(PrmsDbContext context, IEmailServices emailServices, IObjectStorageService objectStorageService)
        {
            _context = context;
            _emailServices = emailServices;
            _objectStorageService = objectStorageService;
        }
        /// <summary>
        /// Any exception from gathering the stats becomes a 500 response whose title is the
        /// exception message, so callers get no exception.
        /// </summary>
        public async Task<ResponseType> DashboardStats(string? type = null, DateTime? from = null, DateTime? to = null, Guid? organization = null)
        {
            try
            {
                var data = await GetDashboardStats(type, from, to, organization);
                return new ResponseType() { StatusCode = StatusCodes.Status200OK, Title = "Data found.", Data = data };
            }
            catch (Exception ex)
            {
                return new ResponseType() { StatusCode = StatusCodes.Status500InternalServerError, Title = ex.Message };
            }
        }
        public async Task<ViewDashboardStats> GetDashboardStats(string? type = null, DateTime? from = null, DateTime? to = null, Guid? organization = null)
        {
            try
            {
                ViewDashboardStats response = new ViewDashboardStats();
                // The subscriber-count helper supplies the response object itself, so it must run
                // first. Assigning it after the other sections would discard them.
                response = GetSubscriberCountStats(type, from, to);
                response.subscriberStats = GetSubscriberStats(type, from, to);
                response.countryStats = GetCountryStats(type, from, to);
                response.revenueStats = GetRevenueStats(type, from, to);
                response.Organizations = await GetAllOrganizations();
                response.DashboardDataCounts = GetFilesCountStats(type, from, to, organization);

                return response;
            }
            catch (Exception)
            {
                // A failure in any section is passed on, so DashboardStats answers 500 with its
                // message.
                throw;
            }
        }
        /// <summary>
        /// Returns the same counts object that GetDashboardStats puts in DashboardDataCounts,
        /// computed for the same filters.
        /// </summary>
        public async Task<GlobalDashboardDto> DownloadFileCountsCsv(string? type, DateTime? from, DateTime? to, Guid? organizationId)
        {
            return GetFilesCountStats(type, from, to, organizationId);
        }
        public async Task<List<FirmDto>> GetAllOrganizations()
        {
            // Payments are loaded eagerly because status depends on them. Users with no role, or
            // with a role not named "organization", are left out.
            var firms = await _context.Users.Include(x => x.payments).Where(x => x.userRole != null && x.userRole.Name == "organization").OrderBy(x => x.FirmName).ToListAsync();
            List<FirmDto> result = new List<FirmDto>();
            foreach (var firm in firms)
            {
                FirmDto data = new FirmDto()
                {
                    Id = firm.Id,
                    Label = firm.FirmName,
                    Status = firm.Status.ToString()
                };
                // Status comes from the payment with the latest CreatedAt. For example, if its
                // EndDate is yesterday the status is "Expired", and if it is tomorrow the status
                // is "Renewed". An EndDate exactly equal to the current time, or no payments at
                // all, keeps the stored Status text.
                if (firm.payments != null && firm.payments.Count >= 1)
                {
                    if (firm.payments.OrderByDescending(c => c.CreatedAt).FirstOrDefault().EndDate < DateTime.UtcNow)
                    {
                        data.Status = "Expired";
                    }
                }
                if (firm.payments != null && firm.payments.Count >= 1)
                {
                    if (firm.payments.OrderByDescending(x => x.CreatedAt).FirstOrDefault().EndDate > DateTime.UtcNow)
                    {
                        data.Status = "Renewed";
                    }
                }
                result.Add(data);
            }
            // The list is sorted again in memory by Label, which holds FirmName, using the default
            // string comparison.
            return result.OrderBy(d => d.Label).ToList();
        }
    }
}
