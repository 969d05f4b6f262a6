namespace DataLayer.Dtos.PermissionsDto
{
    /// <summary>
    /// Mapped onto the Permission with this Id, every flag copied.
    /// </summary>
    public class UpdatePermissionsDto
    {
        public Guid Id { get; set; }
        public bool IsView { get; set; }
        public bool IsCreate { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsDelete { get; set; }
        public bool IsImport { get; set; }
        public bool IsExport { get; set; }
    }
}
