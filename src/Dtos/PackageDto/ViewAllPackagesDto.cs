using DataLayer.Configurations;

namespace DataLayer.Dtos.PackageDto
{
    /// <summary>
    /// A subscription package, mapped by name from Package.
    /// </summary>
    public class ViewAllPackagesDto
    {
        public Guid Id { get; set; }
        public string PackageName { get; set; } = string.Empty;
        public PackageType PackageType { get; set; }
        public decimal Amount { get; set; }
    }
}
