namespace GarsaLia.Models.PrmsUtilityDbModels
{
    /// <summary>
    /// A staff cost of a brand or shop (IDParent).
    /// </summary>
    public class PersonsFinancial
    {
        public Guid Id { get; set; }
        public Guid IDParent { get; set; }
        public bool IsDeleted { get; set; }
        public decimal Cost { get; set; }
    }
}
