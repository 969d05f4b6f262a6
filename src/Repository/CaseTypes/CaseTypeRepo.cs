/*
 * Reads every case type row from the database and wraps the result in a ResponseType whose status
 * code reflects the outcome.
 */
using DataLayer.Utils.TokenClaims;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using DataLayer.Utils;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.CaseTypes
{
    public class CaseTypeRepo : ICaseTypeRepo
    {
        private readonly IJwtToken _jwtToken;
        private readonly PrmsDbContext _dbContext;
        public CaseTypeRepo(PrmsDbContext dbContext, IJwtToken jwtToken)
        {
            _dbContext = dbContext;
            _jwtToken = jwtToken;
        }
        public async Task<ResponseType> GetAllCaseTypes()
        {
            try
            {
                // The whole table is loaded into memory in one query, with no filter or paging.
                var types = await _dbContext.CaseTypes.ToListAsync();
                // An empty table is reported as 404 with no Data, not as 200 with an empty list.
                if (types.Count == 0)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No case types found!",
                    };
                }

                else
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Case types fetched successfully.",
                        Data = types,
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed query, is returned as a 500 with the exception
                // message as Title instead of being rethrown.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message,
                };
            }
        }
    }
}
