/*
 * Declares user operations: AD login with the caller's IP, paged listing, details, deletion,
 * authenticator reset and logoff, type and policy changes, inheritance, open sessions, protected
 * counts and AD sync.
 */
using System.Collections.Generic;
using System.Data.SqlTypes;
using Microsoft.AspNetCore.Mvc;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Authentication.Request;
using SessionLimit.Model.DTOs.Web.Event;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.DTOs.Web.User;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Business.Interfaces;

public interface IUsersService
{
    Task<ResultItem> ADLogin(UserADLoginDto pUserADLoginDto, string pIpAddress);
    /// <summary>
    /// isDisabled and isNotAgentUser are nullable bools passed beside the paging item.
    /// </summary>
    Task<ResultItem> GetUserList(PaginationItem<UserSearchDto> pItem, bool? isDisabled, bool? isNotAgentUser);
    Task<ResultItem> GetUserDetails(long userId);
    /// <summary>
    /// Delete, authenticator reset and logoff each come as a single-id form and a list-of-ids form.
    /// </summary>
    Task<ResultItem> UserDelete(long userId);
    Task<ResultItem> UserDeleteBulk(List<long> userIdList);
    Task<ResultItem> UserResetAuthenticator(long userId);
    Task<ResultItem> UserResetAuthenticatorBulk(List<long> userIdList);
    Task<ResultItem> UserSendLogoff(long userId);
    Task<ResultItem> UserSendLogoffBulk(List<long> userIdList);
    /// <summary>
    /// pPolicyId is nullable, and the three parameters match those of
    /// IADObjectsService.ADChangeType.
    /// </summary>
    Task<ResultItem> UsersChangeType(List<long> pUserIdList, long pChangeType, long? pPolicyId);
    Task<ResultItem> UserSetPolicy(UserSetPolicyDto userSetPolicyDto);
    Task<ResultItem> LimitationChangeType(UsersChangeTypeDto usersChangeTypeDto);
    /// <summary>
    /// Unlike IADObjectsService.TypeChangeNone, which takes ids, this takes LimitationSearchDto
    /// items.
    /// </summary>
    Task<ResultItem> TypeChangeNone(List<LimitationSearchDto> pLimitationSearchDto);
    Task<ResultItem> EnableInheritance(long pUserId);
    Task<ResultItem> UserOpenSessions(long pUserId);
    /// <summary>
    /// Takes session ids rather than user ids, so it acts on individual sessions.
    /// </summary>
    Task<ResultItem> SendLogoffToSelectedSessions(List<long> sessionIdList);
    Task<ResultItem> ProtectedAndUnprotectedUserCount();
    Task<ResultItem> UserAdSync();
}
