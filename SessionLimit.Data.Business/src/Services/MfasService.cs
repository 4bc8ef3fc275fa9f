/*
 * Manages two-factor policy records. It reads them as DTOs, creates and updates them after
 * normalising logon option types, day intervals and attempt limits, and soft-deletes them by
 * setting IsDeleted to 1. Every query filters on IsDeleted == 0, so deleted rows are invisible to
 * reads, updates and repeat deletes. Enabling SMS requires an SMS provider record whose JSON is
 * neither empty nor "{}". Each public method catches every exception, logs it and returns a failed
 * ResultItem with an empty message and status OK. SMS validation failures use BadRequest, while
 * not-found and repository failures also return OK.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Reflection;

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Apart from its injected mapper and repositories, the service holds no state. Audit fields
    /// read the acting user from SessionHelper and fall back to ApplicationConstants.AdminCreatedBy
    /// when that user's ObjectGuid is Guid.Empty.
    /// </summary>
    public class MfasService : IMfasService
    {
        /// <summary>
        /// Converts between t_Mfas entities and t_MfasDto in both directions: entity to DTO on
        /// reads, and DTO to entity on create.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IMfasRepository _mfasRepository;
        /// <summary>
        /// Only read, never written: it supplies the provider that a policy may send SMS through.
        /// </summary>
        private readonly ISmsProvidersRepository _smsProvidersRepository;

        public MfasService(IMapper mapper, IMfasRepository mfasRepository, ISmsProvidersRepository smsProvidersRepository)
        {
            _mapper = mapper;
            _mfasRepository = mfasRepository;
            _smsProvidersRepository = smsProvidersRepository;
        }

        public async Task<ResultItem> GetTFAPolicyById(long id)
        {
            try
            {
                // Get returns null for a missing or soft-deleted id. That case still reports
                // success, and the payload is whatever the mapper yields for a null source.
                var item = await _mfasRepository.Get(p => p.IsDeleted == 0 && p.Id == id);
                return new ResultItem(true, _mapper.Map<t_MfasDto>(item), "", HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // Each method logs under its own fixed number, from 8141 to 8146, with the
                // declaring class name as source.
                Singleton<LogHelper>.Instance.Write(ex.Message, 8141, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                // Task.FromResult only wraps the ready result. Failures carry no message and
                // status OK, so callers can tell them apart only by the false flag.
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }

        public async Task<ResultItem> GetAllTFAPolicy()
        {
            try
            {
                var itemList = await _mfasRepository.GetList(p => p.IsDeleted == 0);
                var itemListDto = _mapper.Map<List<t_MfasDto>>(itemList);

                foreach (var item in itemListDto)
                {
                    // The stored option types are shorts. Casting them to TFALogonOptionTypesEnum
                    // lets a readable label be looked up; a null option type leaves its Str field
                    // unset.
                    if (item.InteractiveLogonOptionType != null)
                        item.InteractiveLogonOptionTypeStr = GetEnumDisplayName((TFALogonOptionTypesEnum)item.InteractiveLogonOptionType.Value);
                    if (item.RemoteLogonOptionType != null)
                        item.RemoteLogonOptionTypeStr = GetEnumDisplayName((TFALogonOptionTypesEnum)item.RemoteLogonOptionType.Value);
                }

                return new ResultItem(true, itemListDto, "", HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.Message, 8142, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }

        /// <summary>
        /// Returns the Name of the Display attribute on the enum member matching value, falling
        /// back to the member's own name. A numeric value with no defined member makes Enum.GetName
        /// return null. GetField(null) then throws ArgumentNullException, which ends in the
        /// caller's catch as a failed result.
        /// </summary>
        private string GetEnumDisplayName<T>(T value) where T : Enum
        {
            var name = Enum.GetName(typeof(T), value);
            var field = typeof(T).GetField(name);
            var attribute = field?.GetCustomAttribute<DisplayAttribute>();
            return attribute?.Name ?? name;
        }

        public async Task<ResultItem> AddTFAPolicy(t_MfasDto mfaPolicy)
        {
            try
            {
                // Defaults are written onto the incoming DTO itself before mapping, so the
                // caller's object is changed and the mapped entity carries them. A null option
                // type becomes 1.
                mfaPolicy.RemoteLogonOptionType = mfaPolicy.RemoteLogonOptionType == null ? (short)1 : mfaPolicy.RemoteLogonOptionType;
                // Day interval rule: null becomes 1; below 2 clamps to 2 and above 84 clamps to
                // 84; values from 2 to 84 are kept, so 1 → 2, 2 → 2, 50 → 50, 84 → 84, 90 → 84.
                mfaPolicy.RemoteLogonOptionTypeDayInterval = mfaPolicy.RemoteLogonOptionTypeDayInterval != null ? (mfaPolicy.RemoteLogonOptionTypeDayInterval < 2 ? (short)2 : (mfaPolicy.RemoteLogonOptionTypeDayInterval > 84 ? (short)84 : (mfaPolicy.RemoteLogonOptionTypeDayInterval >= 2 && mfaPolicy.RemoteLogonOptionTypeDayInterval <= 84 ? mfaPolicy.RemoteLogonOptionTypeDayInterval : (short)14))) : (short)1;
                mfaPolicy.InteractiveLogonOptionType = mfaPolicy.InteractiveLogonOptionType == null ? (short)1 : mfaPolicy.InteractiveLogonOptionType;
                mfaPolicy.InteractiveLogonOptionTypeDayInterval = mfaPolicy.InteractiveLogonOptionTypeDayInterval != null ? (mfaPolicy.InteractiveLogonOptionTypeDayInterval < 2 ? (short)2 : (mfaPolicy.InteractiveLogonOptionTypeDayInterval > 84 ? (short)84 : (mfaPolicy.InteractiveLogonOptionTypeDayInterval >= 2 && mfaPolicy.InteractiveLogonOptionTypeDayInterval <= 84 ? mfaPolicy.InteractiveLogonOptionTypeDayInterval : (short)14))) : (short)1;

                // One non-deleted provider is fetched with no id filter. Its id is linked to the
                // new policy whether or not SMS is enabled.
                var smsProvider = await _smsProvidersRepository.Get(p => p.IsDeleted == 0);
                var policy = _mapper.Map<t_Mfas>(mfaPolicy);

                if (smsProvider is not null)
                {
                    policy.SmsProviderId = smsProvider.Id;

                    // A provider whose JSON is null, empty or exactly "{}" counts as unconfigured,
                    // so a policy with SMS on is refused until the provider is set up.
                    if (policy.IsSmsEnabled && (string.IsNullOrEmpty(smsProvider.JSON) || smsProvider.JSON == "{}"))
                    {
                        return new ResultItem(false, null, MessageConstants.FailMfaFirstSms, HttpStatusCode.BadRequest);
                    }
                }
                else
                {
                    // With no provider at all, a policy can still be created as long as SMS is
                    // off. SmsProviderId then keeps whatever the mapper set.
                    if (smsProvider == null && policy.IsSmsEnabled)
                    {
                        return new ResultItem(false, null, MessageConstants.FailMfaFirstSms, HttpStatusCode.BadRequest);
                    }
                }

                // Attempt limit rule: below 2 becomes 2, above 5 becomes 5, 2 to 5 are kept. This
                // is set on the mapped entity after mapping, so it overrides whatever the mapper
                // copied from the DTO.
                policy.MaxAttemptCount = (mfaPolicy.MaxAttemptCount < 2) ? 2 : (mfaPolicy.MaxAttemptCount > 5) ? 5 : (mfaPolicy.MaxAttemptCount >= 2 && mfaPolicy.MaxAttemptCount <= 5) ? mfaPolicy.MaxAttemptCount : 3;

                // These are assigned after mapping, so they override any deletion flag or creation
                // stamp the DTO supplied.
                policy.IsDeleted = 0;
                policy.CreatedAt = DateTime.UtcNow;
                policy.CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                var addResult = await _mfasRepository.Add(policy);

                // A null from Add is treated as a failed insert, yet the response still uses
                // status OK.
                if (addResult == null)
                {
                    return new ResultItem(false, null, MessageConstants.AddFail, HttpStatusCode.OK);
                }

                return new ResultItem(true, null, MessageConstants.AddSuccess, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.Message, 8143, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }

        public async Task<ResultItem> DeleteTFAPolicies(List<long> idList)
        {
            try
            {
                // Ids that are unknown or already deleted are not returned, so they are skipped
                // without error. Duplicate ids match their row only once.
                var itemList = await _mfasRepository.GetList(p => p.IsDeleted == 0 && idList.Contains(p.Id));
                foreach (var item in itemList)
                {
                    item.IsDeleted = 1;
                    item.ModifiedAt = DateTime.UtcNow;
                    item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                                                            ? ApplicationConstants.AdminCreatedBy
                                                                            : SessionHelper.User.User.ObjectGuid;
                }

                // All matched rows are written in one UpdateRange call. If nothing matched, the
                // outcome depends on what UpdateRange returns for an empty list.
                var updateResult = await _mfasRepository.UpdateRange(itemList);
                if (updateResult == null)
                {
                    return new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.OK);
                }
                return new ResultItem(true, null, MessageConstants.DeletedSuccess, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.Message, 8146, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }

        public async Task<ResultItem> DeleteTFAPolicy(long id)
        {
            try
            {
                var item = await _mfasRepository.Get(p => p.IsDeleted == 0 && p.Id == id);
                // An unknown or already deleted id gets DeletedFail with status OK, the same
                // response as a failed update.
                if (item is null)
                {
                    return new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.OK);
                }
                item.IsDeleted = 1;
                item.ModifiedAt = DateTime.UtcNow;
                item.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                                                        ? ApplicationConstants.AdminCreatedBy
                                                                        : SessionHelper.User.User.ObjectGuid;
                var updateResult = await _mfasRepository.Update(item);
                if (updateResult == null)
                {
                    return new ResultItem(false, null, MessageConstants.DeletedFail, HttpStatusCode.OK);
                }
                return new ResultItem(true, null, MessageConstants.DeletedSuccess, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.Message, 8145, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }

        public async Task<ResultItem> UpdateTFAPolicy(t_MfasDto mfaPolicy)
        {
            try
            {
                // The stored entity is edited in place rather than mapped from the DTO, so only
                // the fields assigned below change. SmsProviderId, IsDeleted and the creation
                // fields keep their stored values.
                var resMfa = await _mfasRepository.Get(p => p.IsDeleted == 0 && p.Id == mfaPolicy.Id);
                if (resMfa is null)
                {
                    return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.OK);
                }

                // Switching SMS from off to on requires a provider already linked to this policy.
                // Otherwise the call returns FailedToSendSMS before any lookup.
                if (resMfa != null && !resMfa.IsSmsEnabled && mfaPolicy.IsSmsEnabled)
                {
                    if (resMfa.SmsProviderId == null)
                    {
                        return new ResultItem(false, null, MessageConstants.FailedToSendSMS, HttpStatusCode.BadRequest);
                    }
                }

                // The linked provider is always looked up, but the check only applies to the
                // off-to-on switch. A policy that already had SMS on keeps it even if its provider
                // is now deleted or unconfigured.
                var smsProvider = await _smsProvidersRepository.Get(a => a.IsDeleted == 0 && a.Id == resMfa.SmsProviderId);
                if ((smsProvider == null || (smsProvider != null && (string.IsNullOrEmpty(smsProvider.JSON) || smsProvider.JSON == "{}"))) &&
                                             resMfa != null && !resMfa.IsSmsEnabled && mfaPolicy.IsSmsEnabled)
                {
                    return new ResultItem(false, null, MessageConstants.FailMfaFirstSms, HttpStatusCode.BadRequest);
                }

                // A null option type in the DTO resets the stored value to 1 instead of keeping
                // the old one. The same holds for a null day interval.
                resMfa.RemoteLogonOptionType = mfaPolicy.RemoteLogonOptionType == null ? (short)1 : mfaPolicy.RemoteLogonOptionType;
                // Same day interval rule as on create: null → 1, below 2 → 2, above 84 → 84,
                // otherwise kept.
                resMfa.RemoteLogonOptionTypeDayInterval = mfaPolicy.RemoteLogonOptionTypeDayInterval != null ? (mfaPolicy.RemoteLogonOptionTypeDayInterval < 2 ? (short)2 : (mfaPolicy.RemoteLogonOptionTypeDayInterval > 84 ? (short)84 : (mfaPolicy.RemoteLogonOptionTypeDayInterval >= 2 && mfaPolicy.RemoteLogonOptionTypeDayInterval <= 84 ? mfaPolicy.RemoteLogonOptionTypeDayInterval : (short)14))) : (short)1;
                resMfa.InteractiveLogonOptionType = mfaPolicy.InteractiveLogonOptionType == null ? (short)1 : mfaPolicy.InteractiveLogonOptionType;
                resMfa.InteractiveLogonOptionTypeDayInterval = mfaPolicy.InteractiveLogonOptionTypeDayInterval != null ? (mfaPolicy.InteractiveLogonOptionTypeDayInterval < 2 ? (short)2 : (mfaPolicy.InteractiveLogonOptionTypeDayInterval > 84 ? (short)84 : (mfaPolicy.InteractiveLogonOptionTypeDayInterval >= 2 && mfaPolicy.InteractiveLogonOptionTypeDayInterval <= 84 ? mfaPolicy.InteractiveLogonOptionTypeDayInterval : (short)14))) : (short)1;
                // Name and Description are copied exactly as given, including null or empty
                // values.
                resMfa.Name = mfaPolicy.Name;
                resMfa.Description = mfaPolicy.Description;
                resMfa.RemoteMfaEnabled = mfaPolicy.RemoteMfaEnabled;
                resMfa.InteractiveMfaEnabled = mfaPolicy.InteractiveMfaEnabled;
                resMfa.IsSmsEnabled = mfaPolicy.IsSmsEnabled;
                resMfa.IsAuthenticationEnabled = mfaPolicy.IsAuthenticationEnabled;
                resMfa.IsOpenSessionEffect = mfaPolicy.IsOpenSessionEffect;
                // Same attempt limit rule as on create: 2 to 5 are kept, out-of-range values
                // clamp to 2 or 5.
                resMfa.MaxAttemptCount = (mfaPolicy.MaxAttemptCount < 2) ? 2 : (mfaPolicy.MaxAttemptCount > 5) ? 5 : (mfaPolicy.MaxAttemptCount >= 2 && mfaPolicy.MaxAttemptCount <= 5) ? mfaPolicy.MaxAttemptCount : 3;
                // The modification stamp uses the same user fallback as create and delete.
                resMfa.ModifiedAt = DateTime.UtcNow;
                resMfa.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty
                                                                        ? ApplicationConstants.AdminCreatedBy
                                                                        : SessionHelper.User.User.ObjectGuid;
                // A null return from Update is the only failure signal checked here. Any other
                // failure surfaces as an exception and is logged under 8144.
                var updateResult = await _mfasRepository.Update(resMfa);
                if (updateResult == null)
                {
                    return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.OK);
                }
                return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                Singleton<LogHelper>.Instance.Write(ex.Message, 8144, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }
    }
}
