namespace DataLayer.Dtos.FileDto.FinalizeBulkDtos
{
    /// <summary>
    /// One item of a bulk finalize request: type is "covertemplate" or "marketinglibrary".
    /// </summary>
    public class FinalizeBulkDto2
    {
        public string type { get; set; }
        public Guid Id { get; set; }
    }
}
