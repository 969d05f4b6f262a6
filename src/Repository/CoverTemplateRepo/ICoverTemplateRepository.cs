using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.CoverTemplateRepo
{
    public interface ICoverTemplateRepository
    {
        Task<User?> GetUserAsync(Guid userId);

        /// <summary>
        /// The template is named fileName and belongs to the user's agency.
        /// </summary>
        Task<ResponseType> UploadCoverTemplate(CreateCoverTemplateDto createCoverTemplateDto, Guid userId, string fileName);

        Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid);

        /// <summary>
        /// A soft delete: the template is only marked IsDeleted.
        /// </summary>
        Task<ResponseType> DeleteCoverTemplateById(Guid coverTemplateId);

        /// <summary>
        /// filterBy: 1 name, 2 creator's name, 3 updater's name (query ignored when 0); the date
        /// ranges apply only when both ends parse. pageNo counts from 0.
        /// </summary>
        Task<ResponseType> GetAllCoverTemplates(Guid userId, int pageNo, int pageSize, string? query, int filterBy, string? fromCreate, string? toCreate, string? fromUpdate, string? toUpdate);

        Task<ResponseType> GetCoverTemplateById(Guid coverTemplateId, Guid userId);

        /// <summary>
        /// The template with each placeholder's value taken from the case's extracted data; the
        /// current user comes from the token.
        /// </summary>
        Task<ResponseType> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto);

        Task<ResponseType> UpdateCoverTemplate(UpdateCoverTemplateDto updateCoverTemplateDto, Guid userId);
    }
}
