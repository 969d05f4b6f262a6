/*
 * Abstracts checks for whether the program runs in development or production.
 */
namespace DataLayer.Utils.Environment
{
    public interface IMyEnvironment
    {
        bool IsDevEnv();
        bool IsProdEnv();
    }
}
