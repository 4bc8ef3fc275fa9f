/*
 * Reconciles a batch of directory search results with local users, directory objects and
 * policy-user links. Each entry is moved onto local-host scope, and any active policy link it
 * holds is retired. Users are looked up by object GUID: known ones are revived and queued for
 * update, while unknown ones are filled out from the directory, synced as directory objects and
 * added at once. Other object types are revived or queued as new directory objects, and
 * AzureAD-scoped users mapped to a revived object are switched to local-host scope. Queued changes
 * are written in batches after the loop, and an exception yields a failure result instead of
 * propagating.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Net;
using System.Reflection;

namespace SessionLimit.Data.Business.Services
{
    public partial class PolicyUserMapsService : IPolicyUserMapsService
    {
        /// <summary>
        /// Entries are handled one at a time in input order. The method returns an OK ResultItem
        /// when every entry and batch write completes, and a BadRequest ResultItem after logging
        /// when anything throws.
        /// </summary>
        public async Task<ResultItem> UpdatePolicyUserMaps(List<ADSearchResponseDto> pADSearchResponseDto)
        {
            try
            {
                // These lists collect the changes that are written together only after the whole
                // loop has run.
                var updateUserList = new List<t_Users>();
                var newUserList = new List<t_Users>();
                var newADObjectList = new List<t_ADObjects>();
                var updateADObjectList = new List<t_ADObjects>();
                // Policy links retired in either branch land here, so they are written last, after
                // the users and directory objects.
                var updatePolicyUserMapList = new List<t_PolicyUserMaps>();

                // The domain list is loaded once before the loop, and only the branch for unknown
                // users reads it.
                var oDomains = await _domainsRepository.SetCacheDomain();

                foreach (var item in pADSearchResponseDto)
                {
                    // Entries whose type is not User, including a null type id, take the
                    // directory-object branch below.
                    if (item.ADObjectTypeId == (long)ADObjectTypeEnum.User)
                    {
                        var oUser = await _usersRepository.Get(a => a.ObjectGUID == item.ObjectGuid);

                        if (oUser != null)
                        {
                            oUser.IsDeleted = 0;
                            oUser.IsGroupInherit = false;
                            oUser.UserTypeScopeId = (int)RoleScopeEnum.Localhost;
                            oUser.ModifiedAt = DateTime.UtcNow;
                            // The audit stamp is the session user's GUID, or AdminCreatedBy when
                            // the session holds Guid.Empty. Every ModifiedBy and CreatedBy below
                            // uses the same rule.
                            oUser.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                            updateUserList.Add(oUser);

                            // The UserId null check leaves out links that carry no user id, such
                            // as those keyed only by ADObjectId.
                            var oPolicyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.UserId != null && a.UserId == oUser.Id);

                            // oUser is replaced with a new object once the lookup above has run
                            // on the user that was just queued for update.
                            oUser = new t_Users();

                            // A found active link is queued for retirement.
                            if (oPolicyUserMap != null)
                            {
                                oPolicyUserMap.IsDeleted = 1;
                                oPolicyUserMap.ModifiedAt = DateTime.UtcNow;
                                oPolicyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                updatePolicyUserMapList.Add(oPolicyUserMap);
                            }

                            oPolicyUserMap = null;
                        }
                        else
                        {
                            // item.Domain is compared with five name fields of each domain row,
                            // and the first row to match any of them wins. When none matches,
                            // oDRow is null and is passed on unchanged.
                            var oDRow = oDomains.FirstOrDefault(
                            b => b.AD_NTName == item.Domain
                            || b.NB_MNNE == item.Domain
                            || b.AD_CN == item.Domain
                            || b.AD_DN == item.Domain
                            || b.S_PFAD == item.Domain);

                            // The directory details are completed from the GUID, account name and
                            // object type, together with the matched domain row.
                            var oUserDto = await ADHelper.Instance.CompleteUserInformation(new ADUserRequestDto()
                            {
                                ObjectGuid = item.ObjectGuid.ToString(),
                                SamAccountName = item.SamAccountName,
                                ObjectType = item.ObjectType,
                            }, oDRow, _mapper);

                            // The synced objects' ids are used next to find an active policy link
                            // on any one of them.
                            var oADObjectAdded = await _aDObjectsService.ADObjectSync(oUserDto.FullList);

                            // A found active link is queued for retirement, as in the
                            // directory-object branch.
                            var oPolicyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.ADObjectId != null && oADObjectAdded.Select(b => b.Id).ToList().Contains(a.ADObjectId.GetValueOrDefault()));
                            if (oPolicyUserMap != null)
                            {
                                oPolicyUserMap.IsDeleted = 1;
                                oPolicyUserMap.ModifiedAt = DateTime.UtcNow;
                                oPolicyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                updatePolicyUserMapList.Add(oPolicyUserMap);
                            }

                            // A newly created user gets local-host scope and the agent-user flag,
                            // which existing users in the branch above do not have set.
                            oUserDto.User.UserTypeScopeId = (int)RoleScopeEnum.Localhost;
                            oUserDto.User.IsAgentUser = true;

                            // The phone is encrypted with the product GUID string only when
                            // present; a null or empty phone is stored unchanged.
                            if (!string.IsNullOrEmpty(oUserDto.User.Phone))
                            {
                                oUserDto.User.Phone = oUserDto.User.Phone.ToEncrypt(ApplicationStatics.ProcudctGUIDStr);
                            }

                            oUserDto.User.IsGroupInherit = false;

                            // The user is added immediately instead of being batched, so it stays
                            // written even if a later entry throws.
                            await _usersRepository.Add(oUserDto.User);
                        }
                    }
                    else
                    {
                        // For non-user types, the lookup uses directory objects matched by GUID.
                        var oADObjects = await _aDObjectsRepository.Get(a => a.ObjectGUID == item.ObjectGuid);

                        if (oADObjects != null)
                        {
                            // The domain id is overwritten with the search result's value, and the
                            // object is revived and moved to local-host scope.
                            oADObjects.DomainId = item.DomainId;
                            oADObjects.IsDeleted = 0;
                            oADObjects.ProtectionScopeId = (int)RoleScopeEnum.Localhost;
                            oADObjects.ModifiedAt = DateTime.UtcNow;
                            oADObjects.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                            updateADObjectList.Add(oADObjects);

                            var oPolicyUserMap = await _policyUserMapsRepository.Get(a => a.IsDeleted == 0 && a.ADObjectId != null && a.ADObjectId == oADObjects.Id);

                            // Unlike the user branches, this one also requires a positive link Id
                            // before retiring it.
                            if (oPolicyUserMap != null && oPolicyUserMap.Id > 0)
                            {
                                oPolicyUserMap.IsDeleted = 1;
                                oPolicyUserMap.ModifiedAt = DateTime.UtcNow;
                                oPolicyUserMap.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                updatePolicyUserMapList.Add(oPolicyUserMap);
                            }

                            // The include of User loads each map's user so that item2.User can be
                            // edited. Only active maps of this object whose user is active and
                            // AzureAD-scoped are returned.
                            var oAGObjectMapList = await _aDObjectMapsRepository.GetList(a => a.IsDeleted == 0 && a.ADObjectId == oADObjects.Id && a.User.UserTypeScopeId == (int)RoleScopeEnum.AzureAD && a.User.IsDeleted == 0, new string[1] { "User" });

                            // A null or empty result skips the scope switch.
                            if (oAGObjectMapList is not null && oAGObjectMapList.Any())
                            {
                                var oUsers = new List<t_Users>();
                                foreach (var item2 in oAGObjectMapList)
                                {
                                    item2.User.UserTypeScopeId = (int)RoleScopeEnum.Localhost;
                                    item2.User.ModifiedAt = DateTime.UtcNow;
                                    item2.User.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;
                                    oUsers.Add(item2.User);
                                }

                                // These users are written right away, apart from the batched
                                // writes, so the change persists even if the method later fails.
                                var oUpdated = await _usersRepository.UpdateRange(oUsers);
                            }

                            oPolicyUserMap = null;
                            oADObjects = new t_ADObjects();
                        }
                        else
                        {
                            // A new object takes its type scope from ADObjectTypeId, or 0 when
                            // that is null, and its name from SamAccountName. Its GUID falls back
                            // to Guid.Empty when ToGuid yields null.
                            newADObjectList.Add(new t_ADObjects
                            {
                                ProtectionScopeId = (int)RoleScopeEnum.Localhost,
                                ADObjectTypeScopeId = item.ADObjectTypeId.GetValueOrDefault(),
                                CreatedAt = DateTime.UtcNow,
                                CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid,
                                DomainId = item.DomainId,
                                IsDeleted = 0,
                                Name = item.SamAccountName,
                                ObjectGUID = item.ObjectGuid.ToGuid().GetValueOrDefault(),
                            });
                        }
                    }
                }

                // The batch writes run only when every entry was processed, and each empty list is
                // skipped. The order is users, then directory objects, then policy links.
                if (updateUserList.Count > 0)
                {
                    var updatedUserList = await _usersRepository.UpdateRange(updateUserList);
                }
                if (newUserList.Count > 0)
                {
                    var addedUserList = await _usersRepository.AddRange(newUserList);
                }
                if (updateADObjectList.Count > 0)
                {
                    var updatedADObjectList = await _aDObjectsRepository.UpdateRange(updateADObjectList);
                }
                if (newADObjectList.Count > 0)
                {
                    var addedADObjectList = await _aDObjectsRepository.AddRange(newADObjectList);
                }
                if (updatePolicyUserMapList.Count > 0)
                {
                    var updatedPolicyUserMapList = await _policyUserMapsRepository.UpdateRange(updatePolicyUserMapList);
                }

                // Success is reported without checking the values returned by the batch writes.
                return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK, "");
            }
            catch (Exception ex)
            {
                // Only the exception message and declaring type name are logged. Writes already
                // made by the immediate Add and UpdateRange calls are not rolled back here.
                LogHelper.Instance.Write(ex.Message, 8126, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest, ""));
            }
        }
    }
}
