/*
 * Checks the hosting environment by reading ASPNETCORE_ENVIRONMENT on each call and comparing it
 * exactly and case-sensitively.
 */
namespace DataLayer.Utils.Environment
{
    public class MyEnvironment : IMyEnvironment
    {
        /// <summary>
        /// If the variable is unset, both checks return false.
        /// </summary>
        public bool IsDevEnv()
        {
            return System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development";
        }
        public bool IsProdEnv()
        {
            return System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Production";
        }
    }
}
