namespace DataLayer.Dtos.PoliceTemplateDto
{
    /// <summary>
    /// Mapped onto a new PoliceTemplate; FilePath is the object's key in storage.
    /// </summary>
    public class CreatePoliceTemplateDto
    {
        public string Name { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }
}
