namespace GarsaLia.Models.PrmsUtilityDbModels
{
    /// <summary>
    /// A project of an organisation (ParentId).
    /// </summary>
    public class Project
    {
        public Guid Id { get; set; }
        public Guid ParentId { get; set; }
    }
}
