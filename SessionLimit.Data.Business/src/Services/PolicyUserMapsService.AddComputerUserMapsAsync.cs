/*
 * Synchronises a policy's user and AD-object maps with a submitted list of directory objects, all
 * inside one ambient transaction. It first deletes existing maps whose users or non-group objects
 * are missing from the submission. When the submission contains computers, it also expands them
 * into sub-users and sub-objects, saves those and adds parent-child map rows. It then walks the
 * submitted list and inserts a policy map for each user or object not yet mapped, assigning Ids
 * itself from the table's current maximum. SessionHelper.User supplies the domain, tenant and user
 * name that the domain checks and the self-user check depend on.
 */
using System.Transactions;

using AutoMapper;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Repositories.Master;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Model.Options;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Enums;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Types;

namespace SessionLimit.Data.Business.Services
{
    public partial class PolicyUserMapsService : IPolicyUserMapsService
    {
        /// <summary>
        /// Returns an empty ResultItem on success; any failure surfaces as an exception, which
        /// leaves the transaction uncompleted so its work is rolled back.
        /// </summary>
        public async Task<ResultItem> AddComputerUserMapsAsync(ComputerUserMapsDto computerUserMapsDto)
        {
            // Async flow is enabled so the ambient transaction follows the awaits below; without
            // it, repository calls after the first await could run outside the scope.
            using (TransactionScope transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                // Snapshot of the policy's maps taken before any delete or insert; every "already
                // mapped" test later in the method compares against this list, not the live table.
                List<t_PolicyUserMaps> policyUserMaps = await t_PolicyUserMapsRepository.Db.FindByPolicyIdAsync(computerUserMapsDto.PolicyId);

                // Domains are matched by the session user's domain GUID, so later domain and
                // tenant checks are relative to the signed-in user's domain.
                List<t_Domains> dRows = await t_DomainsRepository.Db.GetListAsync<t_Domains>(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                t_Domains? domainItem = dRows.FirstOrDefault();
                domainItem.ThrowIfNull();

                // ADObjectList holds everything except users and groups; UserList holds only users
                // and can grow below with users found under computers.
                List<ADSearchResponseDto> ADObjectList = computerUserMapsDto.ADObjectList.Where(p => p.ADObjectTypeId != (int)EnumCustom.Object.GROUP && p.ADObjectTypeId != (int)EnumCustom.Object.USER).ToList();
                List<ADSearchResponseDto> UserList = computerUserMapsDto.ADObjectList.Where(p => p.ADObjectTypeId == (int)EnumCustom.Object.USER).ToList();

                //DataOwner Silinirken
                List<t_PolicyUserMaps> deleteItems = new List<t_PolicyUserMaps>();

                // Removes maps to non-user, non-group objects whose GUID is not in the submission;
                // maps to groups are never deleted here.
                deleteItems.AddRange(policyUserMaps.Where(p => p.ADObjectId.HasValue && p.ADObject != null && p.ADObject.ADObjectTypeScopeId != (int)EnumCustom.Object.USER && p.ADObject.ADObjectTypeScopeId != (int)EnumCustom.Object.GROUP && (!ADObjectList.Select(p => p.ObjectGuid).Contains(p.ADObject.ObjectGUID))));
                // Removes user maps whose user GUID is not among the submitted users. Example: the
                // policy maps users A and B and the submission lists only A, so B's map is
                // deleted.
                deleteItems.AddRange(policyUserMaps.Where(p => p.UserId.HasValue && p.User != null && (!UserList.Select(p => p.ObjectGuid).Contains(p.User.ObjectGUID))));

                if (deleteItems.Count > 0)
                {
                    await t_PolicyUserMapsRepository.Db.BulkDeleteAsync(deleteItems);
                }

                //Eğer Computer Ekleniyorsa, Bize Gelen DataOwnerler Kullanıcı ise veya AD Group ise biz Computerların da ADObject'lerini Bulup Onları Ekleyelim.
                //Sadece Kendimize Gelenler İçin Computerların ALtındakileri Eklerken Computerlara Yapmıyoruz.
                if (computerUserMapsDto.ADObjectList.Any(p => p.ADObjectTypeId == (int)EnumCustom.Object.COMPUTER))
                {
                    //Sadece Kendimize Gelenleri Alıyorum
                    if (UserList.Count > 0)
                    {
                        // Runs only when the submission contains both a computer and at least one
                        // user; users found under the submitted computers are appended to UserList
                        // unless their GUID is already there.
                        Tuple<List<t_ADObjects>, List<t_Users>> result = await t_ADObjectMapsRepository.Db.GetSubUsersAndComputersByParentObjectGuidAsync(computerUserMapsDto.ADObjectList.Where(p => p.ADObjectTypeId == (int)EnumCustom.Object.COMPUTER).Select(p => p.ObjectGuid.Value).ToList());

                        IEnumerable<t_Users> realuserlist1 = result.Item2.Where(p => !UserList.Select(p => p.ObjectGuid).Contains(((ADDto)p).Guid));

                        foreach (t_Users item in realuserlist1)
                        {
                            UserList.Add(new ADSearchResponseDto { SamAccountName = item.SamAccountName, ADObjectTypeId = item.ADObjectTypeScopeId, ObjectGuid = ((ADDto)item).Guid, IsProtected = false });
                        }
                    }


                    // Same filter as at the start; ListOfDomains decides below which items belong
                    // to the session user's domain, and domainItem2 supplies its tenant.
                    List<t_Domains> ListOfDomains = await t_DomainsRepository.Db.GetListAsync<t_Domains>(p => p.ObjectGUID == SessionHelper.User.DomainObjectGuid);
                    t_Domains? domainItem2 = ListOfDomains.FirstOrDefault();

                    // The two halves split computers from other types but apply the same tests, so
                    // together they yield every non-user, non-group item not yet mapped whose
                    // domain is in ListOfDomains and whose tenant matches. Items already mapped
                    // but with a changed IsProtected flag are appended right after.
                    List<ADSearchResponseDto> AddObjects = (from item in ADObjectList
                                                            where !policyUserMaps.Select(p => p.ADObject?.ObjectGUID).Contains(item.ObjectGuid)
                                                            where item.ADObjectTypeId == (int)EnumCustom.Object.COMPUTER
                                                            where ListOfDomains.Any(p => p.Id == item.DomainId)
                                                            where domainItem2 != null && item.TenantId == domainItem2.TenantId
                                                            select item)
                                                            .Union(from item in ADObjectList
                                                                   where !policyUserMaps.Select(p => p.ADObject?.ObjectGUID).Contains(item.ObjectGuid)
                                                                   where item.ADObjectTypeId != (int)EnumCustom.Object.COMPUTER
                                                                   where ListOfDomains.Any(p => p.Id == item.DomainId) && domainItem2 != null && item.TenantId == domainItem2.TenantId
                                                                   select item)
                                                                   .ToList();

                    //Policy İçerisindeki AD Object List'te bulunsa bile sonuna Protect Olanlar Listesine Eklenmelerinden dolayı ekle geri
                    AddObjects.AddRange(ADObjectList.Where(item2 => policyUserMaps.Any(p => p.ADObject?.ObjectGUID == item2.ObjectGuid && p.IsProtected != item2.IsProtected)));

                    //Listeye Eklenmiyecek Kullanıcılar
                    IEnumerable<t_Users> users = await t_UsersRepository.Db.GetListAsync<t_Users>(p => UserList.Select(p => p.ObjectGuid).Contains(p.ObjectGUID));

                    //Veritabanında Kayıtlı olmayan Computer ADObject Listesi
                    List<t_ADObjects> realaddobjects = (from item in AddObjects
                                                        where !users.Select(p => ((ADDto)p).Guid).Contains(item.ObjectGuid)
                                                        where item.ObjectGuid != null
                                                        let domain = ListOfDomains.FirstOrDefault(p => p.Id == item.DomainId)
                                                        where domain != null
                                                        select new t_ADObjects()
                                                        {
                                                            // Each item that is not a known user, has a GUID and
                                                            // has a domain in ListOfDomains becomes a
                                                            // t_ADObjects row marked as automatically provided;
                                                            // this list is used to look up sub-users and
                                                            // sub-objects and is not itself inserted here.
                                                            TenantId = item.TenantId,
                                                            Name = item.SamAccountName,
                                                            ADObjectTypeScopeId = item.ADObjectTypeId,
                                                            DomainId = domain.Id,
                                                            ObjectGUID = item.ObjectGuid.Value,
                                                            ADProvider = (byte)EnumCustom.Provider.Automatic,
                                                        })
                                                        .ToList();

                    //Veritabanında Kayıtlı Olmayan Computerların Eklenmesi Lazım
                    Tuple<List<t_ADObjects>, List<t_Users>> details = await t_ADObjectMapsRepository.Db.GetSubUsersAndComputersByParentObjectsAsync(realaddobjects);
                    // Item1 holds the AD objects and Item2 the users returned for realaddobjects.
                    List<t_ADObjects> addobjects2 = details.Item1;
                    List<t_Users> users2 = details.Item2;

                    // Drops objects whose GUID is already in realaddobjects.
                    for (int i = 0; i < addobjects2.Count; i++)
                    {
                        if (realaddobjects.Select(p => p.ObjectGUID).Contains(addobjects2[i].ObjectGUID))
                        {
                            addobjects2.RemoveAt(i);
                            // Stepping i back after RemoveAt keeps the next element from being
                            // skipped: with [A, B, C] and A removed at i = 0, i becomes -1 and the
                            // increment checks B at index 0.
                            i--;
                        }
                    }

                    // Kullanıcıları veritabanına kaydet
                    List<Task<t_Users>> userTasks = users2.Select(user =>
                    {
                        t_Domains? resDomain = ListOfDomains.FirstOrDefault(p => p.Id == user.DomainId);

                        // Users outside ListOfDomains or in another tenant are skipped with a
                        // completed null task, so Task.WhenAll still gets one task per user.
                        if (resDomain == null || domainItem2 == null || user.TenantId != domainItem2.TenantId)
                        {
                            return Task.FromResult<t_Users>(null);
                        }

                        // The name is suffixed with the domain's DNS name before saving, e.g. jdoe
                        // in corp.local becomes jdoe(corp.local).
                        user.SamAccountName = user.SamAccountName + '(' + resDomain.DNSName + ')';
                        UserList.Add(new ADSearchResponseDto { SamAccountName = user.SamAccountName, ADObjectTypeId = user.ADObjectTypeScopeId, ObjectGuid = ((ADDto)user).Guid, IsProtected = false });

                        return t_UsersRepository.Db.AddAsync<t_Users>(user);
                    }).ToList();

                    // The user inserts run concurrently and are awaited together before the AD
                    // objects are added.
                    await Task.WhenAll(userTasks);

                    List<Task<t_ADObjects>> addobjectTasks = addobjects2.Select(async addobj =>
                    {
                        // Objects whose domain is not in ListOfDomains yield null and are not
                        // added.
                        t_Domains? domain = ListOfDomains.FirstOrDefault(p => p.Id == addobj.DomainId);
                        if (domain == null)
                        {
                            return null;
                        }

                        addobj.DomainId = domain.Id;
                        return await t_ADObjectsRepository.Db.AddAsync<t_ADObjects>(addobj);
                    }).ToList();

                    await Task.WhenAll(addobjectTasks);

                    // ADObjectMaps'leri eklenen kullanıcılar ve ADObjeler ile oluştur
                    UserGroupComputerMapsDto actionObj = new UserGroupComputerMapsDto()
                    {

                        DomainId = domainItem2.Id,
                        ActionObject = (users2.Select(p => (long?)p.Id)).Union(addobjects2.Select(p => (long?)p.Id)).ToList()
                    };

                    List<t_ADObjectMaps> insertItems = new List<t_ADObjectMaps>();
                    // ActionObject is the union of the Id values of users2 and addobjects2 as they
                    // stand after the inserts; those Ids are passed as strings to fetch existing
                    // map rows.
                    string?[] parentObjectGuids = actionObj.ActionObject.Select(p => p.Value.ToString()).ToArray();

                    List<t_ADObjectMaps> mapData = await t_ADObjectMapsRepository.Db.GetMapDataAsync(parentObjectGuids);
                    // Active users of the session domain; only Ids matching one of them get a map
                    // row below.
                    List<t_Users> oldUsers = await t_UsersRepository.Db.GetActiveUsers(domainItem2.Id);

                    foreach (long _objectId in actionObj.ActionObject.ToList())
                    {
                        // An Id gets a new row only when no existing row has it as both parent and
                        // sub-user and it belongs to an active user. Example: Id 42 with no
                        // 42-to-42 row and an active user 42 yields ParentObjectId 42, SubUserId
                        // 42.
                        if (!mapData.Where(p => p.ParentObjectId == _objectId).Select(p => p.SubUserId).Contains(_objectId))
                        {
                            t_Users user = oldUsers.FirstOrDefault(p => ((Model.Models.Base.EntityBase)p).Id == _objectId);
                            if (user != null)
                            {
                                insertItems.Add(new t_ADObjectMaps()
                                {
                                    TenantId = user.TenantId,
                                    ParentObjectId = _objectId,
                                    ParentTypeScopeId = user.ADObjectTypeScopeId,
                                    SubUserId = user.Id
                                });
                            }
                        }
                    }

                    if (insertItems.Count > 0)
                    {
                        // Inserted in one bulk call, still inside the transaction.
                        await t_ADObjectMapsRepository.Db.BulkInsertAsync(insertItems);
                    }
                }

                List<t_PolicyUserMaps> insertItems2 = new List<t_PolicyUserMaps>();
                // Ids are assigned here, not by the database: the next Id is the table's maximum
                // plus one, or 1 when the table is empty, and maxId grows by one per queued row.
                // Example: maximum 57 gives 58, then 59.
                long maxId = (await t_PolicyUserMapsRepository.Db.MaxAsync<t_PolicyUserMaps>(p => ((Model.Models.Base.EntityBase)p).Id) ?? 0) + 1;
                // Only the submitted list is walked, so users and objects found while expanding
                // computers get no policy map here.
                foreach (ADSearchResponseDto item in computerUserMapsDto.ADObjectList)
                {
                    if (item.ADObjectTypeId == (int)EnumCustom.Object.USER)
                    {
                        // Skipped when the snapshot already maps this user GUID to the policy.
                        if (!policyUserMaps.Select(p => p.User?.ObjectGUID).Contains(item.ObjectGuid))
                        {
                            t_Users user = (await t_UsersRepository.Db.GetObjectByObjectGuidAsync(item.ObjectGuid.Value)).ThrowIfNull();
                            // An existing row is looked up as a data-owner map first, then as a
                            // policy-user map.
                            t_PolicyUserMaps res3 = (await t_PolicyUserMapsRepository.Db.FindByDataOwnerUserIdAsync(computerUserMapsDto.PolicyId, user.Id)) ?? (await t_PolicyUserMapsRepository.Db.FindByPolicyUserIdAsync(computerUserMapsDto.PolicyId, user.Id));

                            // A new map is queued only when none exists and the user's principal
                            // name differs from the one built from the session user name via
                            // LeftOrRight and the session domain; a missing IsProtected becomes
                            // false.
                            if (res3 == null && user.UserPrinciplalName != $@"{SessionHelper.User.Username.LeftOrRight('\\', true, true)}@{SessionHelper.User.Domain}")
                            {
                                insertItems2.Add(new t_PolicyUserMaps()
                                {
                                    TenantId = user.TenantId,
                                    Id = maxId,
                                    PolicyId = computerUserMapsDto.PolicyId,
                                    UserId = user.Id,
                                    IsProtected = item.IsProtected.GetValueOrDefault(),
                                    DataOwnerADObjectId = null,
                                });
                                maxId++;
                                continue;

                            }

                            // Reached when a map already exists or the user is the signed-in one:
                            // the user is marked active and not from AD and saved, but the
                            // signed-in user gets no new map.
                            user.IsActive = true;
                            user.IsFromAD = false;

                            await t_UsersRepository.Db.UpdateAsync(user);
                            if (res3 != null)
                            {
                                // As on the insert path, a null IsProtected is treated as
                                // unprotected.
                                res3.IsProtected = item.IsProtected.GetValueOrDefault();
                                await t_PolicyUserMapsRepository.Db.UpdateAsync(res3);
                            }
                        }
                    }
                    else
                    {
                        // Groups, computers and other non-user types take this branch; as with
                        // users, items already in the snapshot are skipped.
                        if (!policyUserMaps.Select(p => p.ADObject?.ObjectGUID).Contains(item.ObjectGuid))
                        {
                            t_ADObjects adobject = (await t_ADObjectsRepository.Db.GetObjectByObjectGuidAsync(item.ObjectGuid.Value)).ThrowIfNull();
                            // Existing rows are searched by ADObjectId first, then as a data-owner
                            // object; only when both miss is a new map queued.
                            t_PolicyUserMaps res2 = (await t_PolicyUserMapsRepository.Db.FindByPolicyADObjectIdAsync(computerUserMapsDto.PolicyId, adobject.Id)) ?? (await t_PolicyUserMapsRepository.Db.FindByDataOwnerADObjectIdAsync(computerUserMapsDto.PolicyId, adobject.Id));


                            if (res2 == null)
                            {
                                insertItems2.Add(new t_PolicyUserMaps()
                                {
                                    TenantId = adobject.TenantId,
                                    Id = maxId,
                                    PolicyId = computerUserMapsDto.PolicyId,
                                    IsProtected = item.IsProtected.GetValueOrDefault(),
                                    ADObjectId = adobject.Id,
                                    DataOwnerADObjectId = null,
                                });
                                maxId++;
                            }
                        }
                    }

                }

                if (insertItems2.Count > 0)
                {
                    await t_PolicyUserMapsRepository.Db.BulkInsertAsync(insertItems2);
                }

                // Complete is reached only if no step threw; without it, disposing the scope rolls
                // back every delete and insert above.
                transaction.Complete();
            }


            return new ResultItem();
        }
    }
}
