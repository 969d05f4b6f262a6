using DataLayer.Configurations;

namespace GarsaLia.Models
{
    /// <summary>
    /// A section of the application that permissions are granted on.
    /// </summary>
    public class AppService
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public AppServiceType AppServiceType { get; set; }
    }
}
