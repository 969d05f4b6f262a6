/*
 * Request body holding one optional case type id, which may be null.
 */
namespace DataLayer.Dtos.FileDto
{
    public class UpdateCaseTypeDto
    {
        public Guid? CaseTypeId { get; set; }
    }
}
