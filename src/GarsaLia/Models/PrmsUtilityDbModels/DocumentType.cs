/*
 * A document kind: an integer key paired with a display name.
 */
namespace GarsaLia.Models.PrmsUtilityDbModels
{
    public class DocumentType
    {
        public int Id { get; set; }
        /// <summary>
        /// Defaults to empty rather than null, so reads need no null check.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;
    }
}
