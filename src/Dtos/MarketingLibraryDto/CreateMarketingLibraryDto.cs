namespace DataLayer.Dtos.MarketingLibraryDto
{
    /// <summary>
    /// FilePath is the uploaded object's key in storage; the name comes from the file name.
    /// </summary>
    public class CreateMarketingLibraryDto
    {
        public string FilePath { get; set; } = string.Empty;
    }
}
