using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;

namespace DataLayer.Repository.ReportRepo
{
    public interface IReportRepository
    {
        /// <summary>
        /// Saves the report and its cases in one call.
        /// </summary>
        Task<ResponseType> UploadReport(UploadReportDto uploadReportDto, Guid userId);

        Task<ResponseType> GetCoordinatesForTemplate(Guid templateId);

        /// <summary>
        /// Flags (or unflags) the report as avoided; nothing is deleted.
        /// </summary>
        Task<ResponseType> Avoid(AvoidReportDto dto, Guid userId);

        /// <summary>
        /// Deletes the report and all its cases.
        /// </summary>
        Task<ResponseType> Cancel(Guid ReportId);
    }
}
