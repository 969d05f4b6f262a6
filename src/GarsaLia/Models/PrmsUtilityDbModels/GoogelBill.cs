namespace GarsaLia.Models.PrmsUtilityDbModels
{
    /// <summary>
    /// A bill of a brand (IDparnet), optionally of one of its shops (IDshope).
    /// </summary>
    public class GoogelBill
    {
        public Guid Id { get; set; }
        public Guid IDparnet { get; set; }
        public Guid? IDshope { get; set; }
        public bool IsDeleted { get; set; }
        public decimal Summary_PriceFinalWithtax { get; set; }
        public DateTime CreateTime { get; set; }
        public ICollection<BillItem> BillItems { get; set; } = new List<BillItem>();
    }
}
