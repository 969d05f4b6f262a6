namespace GarsaLia.Models
{
    /// <summary>
    /// A note on a case document; DocNoteType "flag" or "Flag" marks the document as junk.
    /// </summary>
    public class DocumentNote
    {
        public Guid Id { get; set; }
        public Guid DocumentId { get; set; }
        public string? DocNoteType { get; set; }
    }
}
