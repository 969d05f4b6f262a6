namespace DataLayer.Dtos.ProfileDto.ViewSetNewProfile
{
    /// <summary>
    /// What an invited user sees before setting a password: mapped from the User, with the role
    /// name, the firm's address and the role's permissions filled in by the repository.
    /// </summary>
    public class ViewUserSetNewProfile
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? RoleName { get; set; }
        public string? FirmName { get; set; }
        public string? Country { get; set; }
        public string? Street { get; set; }
        public string? Suite { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public List<ViewPermissionsSetNewProfile> Permissions { get; set; } = new();
    }

    public class ViewPermissionsSetNewProfile
    {
        public string? Name { get; set; }
        public bool IsView { get; set; }
        public bool IsCreate { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsDelete { get; set; }
        public bool IsImport { get; set; }
        public bool IsExport { get; set; }
    }
}
