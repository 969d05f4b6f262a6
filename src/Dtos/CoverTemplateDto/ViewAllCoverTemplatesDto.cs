namespace DataLayer.Dtos.CoverTemplateDto
{
    /// <summary>
    /// One row of the cover template list, mapped from the CoverTemplate; CreatedBy and UpdatedBy
    /// are set by the repository to the users' full names.
    /// </summary>
    public class ViewAllCoverTemplatesDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? FilePath { get; set; }
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? UpdatedBy { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
