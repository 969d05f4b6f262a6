namespace DataLayer.Dtos.Dashboard
{
    /// <summary>
    /// One row (a day or a month) of a dashboard chart. Each dashboard fills its own group of
    /// members: case chart (GeneratedFiles ...), file counts (FilesCounts ...), test statistics
    /// (MonthName, Registered ...) or spending (ParentId, Month ...).
    /// </summary>
    public class MonthlyReportDto
    {
        public DateTime DateTime { get; set; }

        public int GeneratedFiles { get; set; }
        public int FinalizeCases { get; set; }
        public int JunkCases { get; set; }
        public int ReIndex { get; set; }

        public int FilesCounts { get; set; }
        public int CasesCounts { get; set; }
        public int FinalizedCounts { get; set; }
        public int ConvertedCounts { get; set; }

        /// <summary>
        /// "MM-yyyy".
        /// </summary>
        public string? MonthName { get; set; }
        public int Registered { get; set; }
        public int Female { get; set; }
        public int VBT4 { get; set; }
        public int VBT10 { get; set; }
        public int CBT { get; set; }
        public int G100 { get; set; }
        public int G150 { get; set; }

        public Guid? ParentId { get; set; }
        public string? ParentType { get; set; }
        /// <summary>
        /// "yyyy-MM".
        /// </summary>
        public string? Month { get; set; }
        public decimal TotalMoneySpent { get; set; }
        public decimal TotalQuantityOrServed { get; set; }
        public List<CategoryTotal>? CategoryWiseSpent { get; set; }
        public List<CategoryTotal>? QuantityByUnit { get; set; }
    }
}
