namespace GarsaLia.Models
{
    /// <summary>
    /// What one role may do in one app service.
    /// </summary>
    public class Permission
    {
        public Guid Id { get; set; }
        public bool IsView { get; set; }
        public bool IsCreate { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsDelete { get; set; }
        public bool IsImport { get; set; }
        public bool IsExport { get; set; }
        public Guid AppServiceId { get; set; }
        public AppService? AppService { get; set; }
        public Guid RoleId { get; set; }
    }
}
