/*
 * Declares domain operations: resolving ids from a user-computer map, fetching t_Computers and
 * t_Users rows in plain and cache forms, Active Directory settings CRUD, connection tests,
 * attribute lookups and searches for users, computers, groups or OUs.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IDomainService
    {
        /// <summary>
        /// pIsUpdateLastHeartBeat is a required flag that each caller passes with the map DTO.
        /// </summary>
        Task<IdResponseDto> IdResult(ADUserComputerMapDto pADUserComputerMapDto, bool pIsUpdateLastHeartBeat);
        Task<t_Computers> GetComputerItem(ComputerCrudDto pComputerCrudDto);
        /// <summary>
        /// Cache forms take the same parameters as the plain forms, so a caller can switch between
        /// them without other changes.
        /// </summary>
        Task<t_Computers> GetComputerItemCache(ComputerCrudDto pComputerCrudDto);
        Task<t_Users> GetUserItem(ADUserRequestDto pADUserRequestItem, t_Domains oDRow);
        Task<t_Users> GetUserItemCache(ADUserRequestDto pADUserRequestItem, t_Domains oDRow);
        Task<ResultItem> GetDomains();
        Task<ResultItem> GetDomainUserAndGroup(DomainRequestDto pDomainUserRequestDto);
        Task<ResultItem> GetAll();
        /// <summary>
        /// Add and Update both take the caller's IP address as a string besides the settings DTO.
        /// </summary>
        Task<ResultItem> Add(ActiveDirectorySettingsDto obj, string pIpAddress);
        Task<ResultItem> Update(ActiveDirectorySettingsDto obj, string pIpAddress);
        Task<ResultItem> DeleteByGuid(Guid guid);
        Task<ResultItem> ConnectionTest(ActiveDirectorySettingsDto obj);
        /// <summary>
        /// Attributes can be fetched by a domain's ObjectGUID or by a DomainDtoForAdAttribute
        /// object.
        /// </summary>
        Task<ResultItem> GetAllAttributes(Guid ObjectGUID);
        Task<ResultItem> GetAllAttributesByDomainObj(Model.DTOs.Web.Domain.DomainDtoForAdAttribute dto);
        Task<ResultItem> GetDomainByGuid(Guid objectGuid);
        Task<ResultItem> GetDomainUserAndGroupOrOU(DomainRequestDto pDomainUserRequestDto);
        Task<ResultItem> GetDomainComputerAndGroupOrOU(DomainRequestDto pDomainUserRequestDto);
    }
}
