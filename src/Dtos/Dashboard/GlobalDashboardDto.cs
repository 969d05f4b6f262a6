namespace DataLayer.Dtos.Dashboard
{
    /// <summary>
    /// One dashboard response. Different dashboards fill different members (case counts, document
    /// shares, brand/shop spending); the members a dashboard does not fill stay null or zero.
    /// </summary>
    public class GlobalDashboardDto
    {
        public List<MonthlyReportDto>? MonthlyReport { get; set; }
        public List<ViewRecentFileDto>? RecentFiles { get; set; }
        public List<QualificationDto>? Qualification { get; set; }
        public MonthlyReportDetailDto? MonthlyReportDetail { get; set; }

        /// <summary>
        /// Percentage shares (two decimals), largest first.
        /// </summary>
        public IEnumerable<decimal>? AcceptedDocuments { get; set; }
        public IEnumerable<decimal>? PendingDocuments { get; set; }
        public IEnumerable<decimal>? RejectedDocuments { get; set; }

        public Guid? ParentId { get; set; }
        public string? ParentType { get; set; }
        public decimal TotalMoneySpent { get; set; }
        public List<CategoryTotal>? CategoryWiseSpent { get; set; }
        public List<CategoryTotal>? QuantityByUnit { get; set; }
        public decimal TotalQuantitySold { get; set; }
        public decimal PersonsExpense { get; set; }
        public DateTime? LastUpdated { get; set; }
    }
}
