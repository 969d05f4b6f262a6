namespace DataLayer.Dtos.MarketingLibraryDto
{
    /// <summary>
    /// The storage path of a (soft) deleted library file.
    /// </summary>
    public class DeleteMarketingLibraryDto
    {
        public string? FilePath { get; set; }
    }
}
