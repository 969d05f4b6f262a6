namespace DataLayer.Dtos.CoverTemplateDto
{
    /// <summary>
    /// Returned as the data of a (soft) delete; it carries nothing.
    /// </summary>
    public class DeleteCoverTemplateDto
    {
    }
}
