/*
 * A named category; deleting one only clears CaseTypeId on its cases.
 */
namespace GarsaLia.Models
{
    public class CaseType
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
