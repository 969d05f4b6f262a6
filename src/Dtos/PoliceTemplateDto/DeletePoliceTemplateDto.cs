namespace DataLayer.Dtos.PoliceTemplateDto
{
    /// <summary>
    /// The storage paths of a deleted template, so the caller can remove the files.
    /// </summary>
    public class DeletePoliceTemplateDto
    {
        public string? FilePath { get; set; }
        public string? LogoPath { get; set; }
    }
}
