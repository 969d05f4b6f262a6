namespace DataLayer.Dtos.Dashboard
{
    /// <summary>
    /// A total for one group (a spending category or a unit name).
    /// </summary>
    public class CategoryTotal
    {
        public string Group { get; set; } = string.Empty;
        public decimal? Total { get; set; }
    }
}
