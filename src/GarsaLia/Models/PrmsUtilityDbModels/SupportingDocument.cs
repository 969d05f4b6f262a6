namespace GarsaLia.Models.PrmsUtilityDbModels
{
    /// <summary>
    /// A document filed under a project, with the contacts (Contact.Identity) handling it.
    /// </summary>
    public class SupportingDocument
    {
        public Guid Id { get; set; }
        public bool IsActive { get; set; }
        public Guid ProjectId { get; set; }
        public Project? Project { get; set; }
        public Guid ConsultantId { get; set; }
        public Guid SustProgressOfficerId { get; set; }
        public Guid AccountProgressOfficerId { get; set; }
        public int DocType { get; set; }
        public DateTime InputDate { get; set; }
    }
}
