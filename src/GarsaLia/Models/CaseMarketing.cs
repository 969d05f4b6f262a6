namespace GarsaLia.Models
{
    /// <summary>
    /// Links a finalized case to a marketing library chosen for it; the key is the pair.
    /// </summary>
    public class CaseMarketing
    {
        public Guid CaseId { get; set; }
        public Guid MarketingLibraryId { get; set; }
    }
}
