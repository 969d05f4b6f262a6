/*
 * Serves the admin view and price edit of membership packages through the EF Core context and
 * AutoMapper. ViewAllPackages reads every package, maps each to a DTO and splits the result by
 * package type. Updatepackage loads all packages into the tracked set, overwrites amounts by id
 * and saves once at the end. Both catch any exception and turn it into a 500 response carrying the
 * exception message.
 */
using AutoMapper;
using DataLayer.Configurations;
using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Dtos.PackageDto;
using DataLayer.Utils;
using GarsaLia.Configurations;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.AdminRepo.AdminMembershipRepo
{
    public class AdminMembershipRepository : IAdminMembershipRepository
    {
        private readonly PrmsDbContext _context;
        private readonly IMapper _mapper;
        public AdminMembershipRepository(PrmsDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }
        public async Task<ResponseType> ViewAllPackages()
        {
            try
            {
                var packages = await _context.Packages.ToListAsync();
                var data = _mapper.Map<List<ViewAllPackagesDto>>(packages);
               
                
                // Monthly packages go out under the key basic and yearly ones under pro; a package
                // of any other type appears in neither list.
                var monthly = data.Where(x => x.PackageType == PackageType.Monthly).ToList();               
                
                var yearly= data.Where(x => x.PackageType == PackageType.Yearly).ToList();
                
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Packages found.",
                    Data = new
                    {
                        basic = monthly,
                        pro = yearly
                    }
                };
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

        public async Task<ResponseType> Updatepackage(List<UpdatePackageMemeberShipDto> updatePackageMemeberShipDto)
        {
            try
            {
                // All packages are loaded once and matched in memory, so a batch of n DTOs costs
                // one query rather than n.
                var packages =  await _context.Packages.ToListAsync();

                foreach (var dto in updatePackageMemeberShipDto)
                {
                    // If the same PackageId appears twice, the later DTO's amount wins because
                    // both writes land on the same tracked entity.
                    var package = packages.FirstOrDefault(p => p.Id == dto.PackageId);
                    if (package != null)
                    {
                        package.Amount = dto.Amount;
                    }
                    else
                    {
                        // Returning here skips SaveChangesAsync, so an unknown id means none of
                        // the batch's amounts is stored, including those matched earlier in the
                        // loop.
                        return new ResponseType()
                        {
                            StatusCode = StatusCodes.Status404NotFound,
                            Title = $"Package with PackageId {dto.PackageId} not found."
                        };
                    }
                }

                await _context.SaveChangesAsync();
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Prices updated successfully."
                };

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
