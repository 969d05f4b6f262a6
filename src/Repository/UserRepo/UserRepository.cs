/*
 * Keeps the database context passed to its constructor and declares no other members.
 */
using GarsaLia.Models.PrmsPrmsDbContext;

namespace DataLayer.Repository.UserRepo
{
    public class UserRepository : IUserRepository
    {
        private readonly PrmsDbContext _context;
        public UserRepository(PrmsDbContext context) 
        {
            _context = context;
        }
    }
}
