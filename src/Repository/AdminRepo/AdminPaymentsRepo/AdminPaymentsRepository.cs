/*
 * Returns one page of payment records for the admin list, joined with user and package and
 * filtered by optional name, email, package name and date range. The query is built up as an
 * IQueryable and run twice: once for the page rows and once for the total count. That count feeds
 * the paging flags in the response. An empty page yields 404, and any exception yields 500 with
 * its message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using DataLayer.Dtos.AdminDtos.PaymentsDto;
using DataLayer.Utils;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.AdminRepo.AdminPaymentsRepo
{
    public class AdminPaymentsRepository : IAdminPaymentsRepository
    {
        private readonly PrmsDbContext _context;

        public AdminPaymentsRepository(PrmsDbContext context)
        {
            _context = context;
        }

        public async Task<ResponseType> ViewAllPayments(int pageNo, int pageSize,  string name,string email,string package,DateTime? startDate,DateTime? endDate)
        {
            try
            {
                // pageNo is zero-based: pageNo 2 with pageSize 10 skips 20 rows and returns rows
                // 21 to 30.
                int skipCount = pageNo * pageSize;

                var baseQuery = _context.Payments
                   .OrderByDescending(x => x.CreatedAt)
                   .Include(x => x.User)
                   .Include(x => x.Package)
                   .AsQueryable();
                if (name != null)
                {
                    // Name is matched against first and last name joined by one space, both
                    // lowercased, so a term that spans the space, such as the end of a first name
                    // plus the start of a last name, still matches.
                    baseQuery = baseQuery.Where(x=>(x.User.FirstName + " " + x.User.LastName).ToLower().Contains(name.ToLower()));
                }
                if (email != null)
                {
                    baseQuery = baseQuery.Where(x => x.User.Email.ToLower().Contains(email.ToLower()));
                }
                if (package != null)
                {
                    baseQuery = baseQuery.Where(x => x.Package.PackageName.ToLower().Contains(package.ToLower()));
                }
                if (startDate.HasValue)
                {
                    // Only the date part is compared, so both bounds are inclusive for the whole
                    // day: an endDate at noon still admits a payment made late that evening.
                    baseQuery = baseQuery.Where(p => p.CreatedAt.Date >= startDate.Value.Date);
                }

                if (endDate.HasValue)
                {
                    baseQuery = baseQuery.Where(p => p.CreatedAt.Date <= endDate.Value.Date);
                }
                var itemsToTakes = await baseQuery.Skip(skipCount)
                    .Take(pageSize)
                    .ToListAsync();

                // The count uses the filtered query without Skip and Take, so it is the total
                // across all pages rather than the size of this page.
                var totalitems = baseQuery.Count();
                // Mapping runs in memory on the loaded rows; Date is formatted as the full month
                // name, a two-digit day and a four-digit year.
                var data = itemsToTakes.Select(pay => new ViewPaymentsDto()
                {
                    Id = pay.Id,
                    UserName = pay.User.FirstName + " " + pay.User.LastName,
                    Email = pay.User.Email,
                    PackageName = pay.Package.PackageName,
                    Date = pay.CreatedAt.ToString("MMMM dd, yyyy"),
                    Amount = pay.Amount,
                    Status = pay.Status
                }).ToList();


                // Continuing the example, 45 matching rows give hasNextPage true since 45 > 20 +
                // 10, and totalPages is ceil(45 / 10) = 5.
                bool hasNextPage = totalitems > skipCount + pageSize;
                bool hasPreviousPage = pageNo > 0;
                var totalItems = totalitems;

                int totalPages = (int)Math.Ceiling((double)totalItems / pageSize);
                // A pageNo past the last page also lands in the 404 branch, even when matching
                // rows exist.
                if (data.Count > 0)
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Data found.",
                        Data = new
                        {
                            hasNextPage,
                            hasPreviousPage,
                            pageNo,
                            totalItems,
                            totalPages,
                            Data = data
                        }
                    };       
                }
                else
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "Data not found."
                    };
                }

            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }

        }
    }
}
