/*
 * A unit kind that BillItem.Unit_Type refers to, named by name.
 */
namespace GarsaLia.Models.PrmsUtilityDbModels
{
    public class UnitType
    {
        public Guid Id { get; set; }
        public string name { get; set; } = string.Empty;
    }
}
