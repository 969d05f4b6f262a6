/*
 * Carries one app service's id and its optional name.
 */
namespace DataLayer.Dtos.AppServicesDto
{
    public class ViewAppServicesDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }
}
