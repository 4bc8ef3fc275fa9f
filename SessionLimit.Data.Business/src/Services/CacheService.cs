/*
 * Buffers computer and user heartbeats in an in-process cache and later writes them to the
 * database in bulk. The Set methods merge an incoming DTO into a list stored under a fixed key,
 * matching entries by Id, so each Id appears at most once in a list built here. The Sync methods
 * read the list and remove its key inside one SafeExecute call, map the entries to entity rows
 * with AutoMapper and hand them to the repository's BulkUpdateAsync. Computer and user data follow
 * the same path but use separate keys, DTO types and repositories.
 */
using System.Reflection;
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Cache;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using Constants = SessionLimit.Web.Common.Constants.CacheConstants;

namespace SessionLimit.Data.Business.Services
{
    public class CacheService : ICacheService
    {
        private readonly IMapper _mapper;
        private readonly IComputersRepository _computersRepository;
        private readonly IUsersRepository _usersRepository;
        public CacheService(IMapper mapper, IComputersRepository computersRepository, IUsersRepository usersRepository)
        {
            _mapper = mapper;
            _computersRepository = computersRepository;
            _usersRepository = usersRepository;
        }

        #region Computer HeartBeat Cache (MemoyCache)
        /// <summary>
        /// Returns false only when an exception escapes SafeExecute; unlike the Sync methods, the
        /// exception is not logged.
        /// </summary>
        public bool SetComputerHeartBeat(ComputerCacheDto computerCacheDto)
        {
            try
            {
                CacheHelper.SafeExecute(() =>
                {
                    var list = CacheHelper.Get<List<ComputerCacheDto>>(Constants.HeartBeatComputerCache);
                    // A missing or empty list starts a new one holding just this DTO, as happens
                    // on the first heartbeat after a sync has removed the key.
                    if (list is null || (list is not null && !list.Any()))
                    {
                        List<ComputerCacheDto> newComputerList = [];
                        newComputerList.Add(computerCacheDto);
                        // The instance is discarded, so storing the list relies on the CachedItem
                        // constructor alone, with the Hour03 duration.
                        _ = new CachedItem<List<ComputerCacheDto>>(Constants.HeartBeatComputerCache, newComputerList, CacheDurationEnum.Hour03);
                    }
                    else
                    {
                        List<ComputerCacheDto> computerList = list!;
                        ComputerCacheDto? existingComputer;

                        // Matching is by Id only; a known entry is updated in place and keeps its
                        // own values for any field not copied below.
                        existingComputer = computerList.FirstOrDefault((p => p.Id == computerCacheDto.Id));
                        if (existingComputer is null)
                            computerList.Add(computerCacheDto);
                        else
                        {
                            existingComputer.IpAddress = computerCacheDto.IpAddress;
                            existingComputer.AgentVersion = computerCacheDto.AgentVersion;
                            existingComputer.LastHeartBeat = computerCacheDto.LastHeartBeat;
                            existingComputer.OperatingSystem = computerCacheDto.OperatingSystem;
                            existingComputer.DomainId = computerCacheDto.DomainId;
                        }
                        // The list is written back under the same key with the Hour03 duration
                        // even when only an existing entry changed.
                        _ = new CachedItem<List<ComputerCacheDto>>(Constants.HeartBeatComputerCache, computerList, CacheDurationEnum.Hour03);
                    }
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true also when nothing was cached, in which case the repository is not called.
        /// </summary>
        public async Task<bool> SyncComputerHeartBeat()
        {
            try
            {
                List<ComputerCacheDto> cachedTemp = null;
                // The key is removed right after it is read, so the next Set call starts a new
                // list; if the database call then throws, the removed entries are not put back
                // into the cache.
                CacheHelper.SafeExecute(() =>
                {
                    cachedTemp = CacheHelper.Get<List<ComputerCacheDto>>(Constants.HeartBeatComputerCache);
                    CacheHelper.Remove(Constants.HeartBeatComputerCache);
                });

                if (cachedTemp != null && cachedTemp.Any())
                {
                    // Collects every public property name of ComputerCacheDto except Id, compared
                    // case-insensitively, for example IpAddress, AgentVersion, LastHeartBeat,
                    // OperatingSystem and DomainId. This list goes to BulkUpdateAsync along with
                    // the mapped rows.
                    var columnsNotToBeUpdated = typeof(ComputerCacheDto).GetProperties().Where(p => !p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)).Select(p => p.Name).ToList();
                    var computerList = _mapper.Map<List<t_Computers>>(cachedTemp);
                    await _computersRepository.BulkUpdateAsync(computerList, columnsNotToBeUpdated);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Logs the full exception text under AppHeartBeat before reporting failure.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), LogMessageType.AppHeartBeat, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                return false;
            }
        }
        #endregion
        #region User HeartBeat
        /// <summary>
        /// Same merge as SetComputerHeartBeat under the user key; for a known Id only IsAgentUser,
        /// UserTypeScopeId, ModifiedAt and ModifiedBy are overwritten.
        /// </summary>
        public bool SetUserHeartBeat(UserCacheDto userCacheDto)
        {
            try
            {
                CacheHelper.SafeExecute(() =>
                {
                    var list = CacheHelper.Get<List<UserCacheDto>>(Constants.HeartBeatUserCache);
                    if (list is null || (list is not null && !list.Any()))
                    {
                        List<UserCacheDto> newUserList = [];
                        newUserList.Add(userCacheDto);
                        _ = new CachedItem<List<UserCacheDto>>(Constants.HeartBeatUserCache, newUserList, CacheDurationEnum.Hour03);
                    }
                    else
                    {
                        List<UserCacheDto> userList = list!;
                        UserCacheDto? existingUser;
                        existingUser = userList.FirstOrDefault((p => p.Id == userCacheDto.Id));
                        if (existingUser is null)
                            userList.Add(userCacheDto);
                        else
                        {
                            existingUser.IsAgentUser = userCacheDto.IsAgentUser;
                            existingUser.UserTypeScopeId = userCacheDto.UserTypeScopeId;
                            existingUser.ModifiedAt = userCacheDto.ModifiedAt;
                            existingUser.ModifiedBy = userCacheDto.ModifiedBy;
                        }
                        _ = new CachedItem<List<UserCacheDto>>(Constants.HeartBeatUserCache, userList, CacheDurationEnum.Hour03);
                    }
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> SyncUserHeartBeat()
        {
            try
            {
                List<UserCacheDto> cachedTemp = null;
                CacheHelper.SafeExecute(() =>
                {
                    cachedTemp = CacheHelper.Get<List<UserCacheDto>>(Constants.HeartBeatUserCache);
                    // As with computers, the list is taken out of the cache before any database
                    // work, so user heartbeats set during the update start a new list.
                    CacheHelper.Remove(Constants.HeartBeatUserCache);
                });

                if (cachedTemp != null && cachedTemp.Any())
                {
                    // Builds the same Id-excluding list of public property names, here from
                    // UserCacheDto.
                    var columnsNotToBeUpdated = typeof(UserCacheDto).GetProperties().Where(p => !p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)).Select(p => p.Name).ToList();
                    var userList = _mapper.Map<List<t_Users>>(cachedTemp);
                    await _usersRepository.BulkUpdateAsync(userList, columnsNotToBeUpdated);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Logs under AppUserHeartBeat, keeping user failures apart from computer ones.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), LogMessageType.AppUserHeartBeat, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, false);
                return false;
            }
        }
        #endregion
    }
}
