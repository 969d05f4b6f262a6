/*
 * One row of a report's case list: the case's identifiers, pages text and status enums. It also
 * carries IsProcessing, the extraction method name as text, and the converted flag.
 */
using GarsaLia.Configurations;

namespace DataLayer.Dtos.FileDto.ViewFileDtos
{
    public class ViewAllCasesDto
    {
        public Guid CaseId { get; set; }
        public string ClientName { get; set; }
        public string CaseNo { get; set; }
        public string? Pages { get; set; }
        public CaseVerificationStatuses VerificationStatus { get; set; }
        public QualificationStatuses QualificationStatus { get; set; }
        public CaseStatuses Status { get; set; }
        public bool IsProcessing { get; set; }
        public string CaseExtractionMethod { get; set; }
        public bool IsConverted { get; set; }
    }
}
