namespace DataLayer.Dtos.RoleDto
{
    public class ViewRoleDto
    {
        public Guid Id { get; set; }
        public string? RoleName { get; set; }
        public List<ViewPermissionDto> viewPermissionDtos { get; set; } = new();
    }

    /// <summary>
    /// One permission of a role; ServiceName is the app service's name.
    /// </summary>
    public class ViewPermissionDto
    {
        public Guid Id { get; set; }
        public bool IsView { get; set; }
        public bool IsCreate { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsDelete { get; set; }
        public bool IsImport { get; set; }
        public bool IsExport { get; set; }
        public Guid AppServiceId { get; set; }
        public string? ServiceName { get; set; }
    }

    /// <summary>
    /// A role as an entry of a drop-down list.
    /// </summary>
    public class ViewRoleDDL
    {
        public Guid Id { get; set; }
        public string? RoleName { get; set; }
    }
}
