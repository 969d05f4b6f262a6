/*
 * Registers AutoMapper maps between data-layer DTOs and the domain models. Request DTOs map into
 * entities, and entities map out to view DTOs. The constructor adds every map when the profile is
 * added to a mapper configuration, so all maps exist before any Map call.
 */
using AutoMapper;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Dtos.UserDto;
using GarsaLia.Models;

namespace DataLayer.Mapper;

public class DalMappingProfile : Profile
{
    public DalMappingProfile()
    {


        // Partial-update map: the condition skips any source member whose value is null, so
        // mapping onto an existing User keeps that field. For example, a DTO carrying only a new
        // name leaves every other field unchanged. Non-nullable value-type members are never null,
        // so they always overwrite.
        CreateMap<UpdateUserDto, User>()
            .ForAllMembers(opt => opt.Condition((src, dest, srcMember) => srcMember != null));

        CreateMap<Dtos.PoliceTemplateDto.CreatePoliceTemplateDto, PoliceTemplate>();
        CreateMap<Dtos.PlaceHolderDto.CreatePlaceHolderDto, PlaceHolder>();
        CreateMap<Dtos.StaffDto.AddStaffDto, User>();
        CreateMap<User, Dtos.StaffDto.ViewStaffDto>();
        CreateMap<PoliceTemplate, ViewAllPoliceTemplatesDto>();

        // Same null-skipping rule as the UpdateUserDto map, so omitted staff fields keep their
        // stored values.
        CreateMap<UpdateStaffDto, User>()
           .ForAllMembers(opt => opt.Condition((src,dest,srcMember) => srcMember != null));

        CreateMap<User, Dtos.UserDto.ViewUserDto>();
        // No member configuration, so members pair up by matching names.
        CreateMap<Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto.UpdateCoordinatesDto, GarsaLia.Models.Coordinate>();
        CreateMap<PoliceTemplate, Dtos.PoliceTemplateDto.ViewPoliceTemplateDto.ViewPoliceTemplateDto>();
        CreateMap<Coordinate, Dtos.PoliceTemplateDto.ViewPoliceTemplateDto.ViewCoordinatesForPoliceTemplateDto>();
        CreateMap<Coordinate, Dtos.CoverTemplateDto.ViewCoverTemplateDtos.ViewCoordinatesForCoverTemplate>();
        CreateMap<UpdatePermissionsDto, Permission>();

        CreateMap<User, Dtos.AdminDtos.SubscriberDto.ViewAllSubscribersDto>();
        CreateMap<Package, Dtos.PackageDto.ViewAllPackagesDto>();

        // Add Mapping
        CreateMap<Dtos.AdminDtos.SubscriberDto.AddSubscriberDto, User>();

        // Update Mapping
        CreateMap<Dtos.AdminDtos.SubscriberDto.UpdateSubscriberDto, User>()
          .ForAllMembers(opt => opt.Condition((src, dest, srcMember) => srcMember != null));

        CreateMap<User, Dtos.ProfileDto.ViewSetNewProfile.ViewUserSetNewProfile>();

        CreateMap<CoverTemplate, Dtos.CoverTemplateDto.ViewCoverTemplateDtos.ViewCoverTemplateDto>();
        CreateMap<CoverTemplate, Dtos.CoverTemplateDto.ViewAllCoverTemplatesDto>();



    }
}
