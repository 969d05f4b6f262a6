using DataLayer.Configurations;

namespace GarsaLia.Models
{
    /// <summary>
    /// A subscription plan; each plan name has a Monthly and a Yearly row.
    /// </summary>
    public class Package
    {
        public Guid Id { get; set; }
        public string PackageName { get; set; } = string.Empty;
        public PackageType PackageType { get; set; }
        public decimal Amount { get; set; }
    }
}
