namespace DataLayer.Configurations
{
    /// <summary>
    /// Which side of the product an app service (a permission area) belongs to.
    /// </summary>
    public enum AppServiceType
    {
        organization, admin
    }

    /// <summary>
    /// Billing period of a package.
    /// </summary>
    public enum PackageType
    {
        Monthly = 0, Yearly
    }

    /// <summary>
    /// What a one-time code was issued for.
    /// </summary>
    public enum OtpFor
    {
        Login, Email, Phone, ResetPassword
    }

    /// <summary>
    /// How the data of a case was extracted from its report.
    /// </summary>
    public enum CaseExtractionMethod
    {
        Automatic, Manual
    }
}
