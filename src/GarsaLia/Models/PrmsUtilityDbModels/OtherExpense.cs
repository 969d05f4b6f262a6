namespace GarsaLia.Models.PrmsUtilityDbModels
{
    /// <summary>
    /// Any other expense of a brand or shop (IDParent).
    /// </summary>
    public class OtherExpense
    {
        public Guid Id { get; set; }
        public Guid IDParent { get; set; }
        public bool IsDeleted { get; set; }
        public decimal Amount { get; set; }
    }
}
