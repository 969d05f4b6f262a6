namespace GarsaLia.Models.PrmsUtilityDbModels
{
    /// <summary>
    /// A person of an organisation (ParentId) working on a platform ("SUSTAINABILITY",
    /// "ACCOUNTANT").
    /// </summary>
    public class Contact
    {
        public Guid Identity { get; set; }
        public string? Plateform { get; set; }
        public Guid ParentId { get; set; }
    }
}
