/*
 * An entity with only a Guid key; Shop.BrandId refers to it.
 */
namespace GarsaLia.Models.PrmsUtilityDbModels
{
    public class Brand
    {
        public Guid Id { get; set; }
    }
}
