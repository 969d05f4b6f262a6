namespace DataLayer.Dtos.RoleDto
{
    /// <summary>
    /// AppServices: the ids of the app services the new role gets a permission for.
    /// </summary>
    public class CreateRoleDto
    {
        public string RoleName { get; set; } = string.Empty;
        public List<Guid> AppServices { get; set; } = new();
    }
}
