using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto;
using DataLayer.Utils;
using GarsaLia.Models;

namespace DataLayer.Repository.PoliceTemplateRepo
{
    public interface IPoliceTemplateRepository
    {
        /// <summary>
        /// The template belongs to the user's agency; Data is the stored template with a signed
        /// URL in FilePath.
        /// </summary>
        Task<ResponseType> UploadPoliceTemplate(CreatePoliceTemplateDto createPoliceTemplateDto, Guid userId, string fileName);

        Task<ResponseType> GetTemplateById(Guid templateId, Guid userId);

        /// <summary>
        /// filterBy: 1 name, 2 creator's name, 3 updater's name (query ignored when 0); the date
        /// ranges apply only when both ends parse. pageNo counts from 0.
        /// </summary>
        Task<ResponseType> GetAllTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate);

        Task<User> GetUserAsync(Guid userId);

        /// <summary>
        /// Removes the template with its coordinates and reports; password is not checked here.
        /// </summary>
        Task<ResponseType> DeleteTemplateById(Guid templateId, string password, Guid userId);

        Task<ResponseType> UpdatePoliceTemplate(UpdatePoliceTemplateDto updatePoliceTemplateDto, Guid userId);

        Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid);
    }
}
