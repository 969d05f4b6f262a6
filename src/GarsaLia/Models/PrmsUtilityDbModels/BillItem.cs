namespace GarsaLia.Models.PrmsUtilityDbModels
{
    /// <summary>
    /// A line of a bill: Count units of Unit_Type.
    /// </summary>
    public class BillItem
    {
        public Guid Id { get; set; }
        public Guid BillId { get; set; }
        public GoogelBill? Bill { get; set; }
        public Guid? UnitTypeId { get; set; }
        public UnitType? Unit_Type { get; set; }
        public Guid? ProductId { get; set; }
        public string? Title { get; set; }
        public decimal Count { get; set; }
        public decimal Total_Price { get; set; }
    }
}
