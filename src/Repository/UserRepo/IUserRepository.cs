/*
 * Declares an empty repository contract with no members to implement.
 */
namespace DataLayer.Repository.UserRepo
{
    public interface IUserRepository
    {
    }
}
