namespace GarsaLia.Models
{
    /// <summary>
    /// A document of a case; its notes flag it (DocNoteType "flag") as junk.
    /// </summary>
    public class Document
    {
        public Guid Id { get; set; }
        public Guid CaseId { get; set; }
        public ICollection<DocumentNote> Notes { get; set; } = new List<DocumentNote>();
    }
}
