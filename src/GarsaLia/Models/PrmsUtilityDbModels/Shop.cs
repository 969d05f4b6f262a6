namespace GarsaLia.Models.PrmsUtilityDbModels
{
    /// <summary>
    /// A shop of a brand.
    /// </summary>
    public class Shop
    {
        public Guid Id { get; set; }
        public bool IsDeleted { get; set; }
        public Guid BrandId { get; set; }
        public Brand? Brand { get; set; }
    }
}
