namespace DataLayer.Dtos.PoliceTemplateDto
{
    /// <summary>
    /// One row of the template list, mapped from the PoliceTemplate; CreatedBy and UpdatedBy are
    /// set by the repository to the users' full names.
    /// </summary>
    public class ViewAllPoliceTemplatesDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? FileName { get; set; }
        public string? FilePath { get; set; }
        public string? LogoPath { get; set; }
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? UpdatedBy { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
