namespace DataLayer.Dtos.AdminDtos.MembershipDto
{
    /// <summary>
    /// A new price for one package.
    /// </summary>
    public class UpdatePackageMemeberShipDto
    {
        public Guid PackageId { get; set; }
        public decimal Amount { get; set; }
    }
}
