namespace GarsaLia.Models
{
    /// <summary>
    /// A passenger added to a case, with its own document and cover letter.
    /// </summary>
    public class Passenger
    {
        public Guid Id { get; set; }
        public Guid CaseId { get; set; }
        public string? Name { get; set; }
        public string? FilePath { get; set; } = "";
        public string? CoverLetter { get; set; }
    }
}
