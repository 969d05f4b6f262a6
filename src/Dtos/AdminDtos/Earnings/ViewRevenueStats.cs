namespace DataLayer.Dtos.AdminDtos.Earnings
{
    /// <summary>
    /// Revenue of the period: the sum of the amounts of paid payments created in it, and how many
    /// there were.
    /// </summary>
    public class ViewRevenueStats
    {
        public decimal TotalRevenue { get; set; }
        public int PaymentsCount { get; set; }
    }
}
