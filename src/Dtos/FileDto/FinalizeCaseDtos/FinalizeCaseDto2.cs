namespace DataLayer.Dtos.FileDto.FinalizeCaseDtos
{
    /// <summary>
    /// One item of a finalize request: type is "case", "covertemplate" or "marketinglibrary".
    /// </summary>
    public class FinalizeCaseDto2
    {
        public string type { get; set; }
        public Guid Id { get; set; }
    }
}
