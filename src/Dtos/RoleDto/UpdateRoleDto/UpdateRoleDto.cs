namespace DataLayer.Dtos.RoleDto.UpdateRoleDto
{
    /// <summary>
    /// AppServiceIds is the full new set: permissions for missing services are added, the others
    /// removed.
    /// </summary>
    public class UpdateRoleDto
    {
        public Guid Id { get; set; }
        public string RoleName { get; set; } = string.Empty;
        public List<Guid> AppServiceIds { get; set; } = new();
    }
}
