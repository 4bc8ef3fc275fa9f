/*
 * Keeps one SMS provider configuration as a JSON blob in the first repository row whose IsDeleted
 * is 0. GetSmsSettings reads that row and deserializes it twice: once for the outer
 * SmsProviderItem and once for its nested smsProvider string, giving an SLSmsProviderItem.
 * AddOrUpdateSettingsAsync updates that same row when it exists and inserts a new one otherwise.
 * It writes a syslog entry only when the session user has a non-empty object GUID.
 */
using AutoMapper;
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Data.Repository.Interfaces;
using SMS.Provider.Item;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Business.Services
{
    public class SmsProvidersService : ISmsProvidersService
    {
        private readonly IMapper _mapper;
        private readonly ISmsProvidersRepository _smsProvidersRepository;
        private readonly ISettingsService _settingsService;
        private LogService _logService;

        public SmsProvidersService(IMapper mapper, ISmsProvidersRepository smsProvidersRepository, ISettingsService settingsService)
        {
            _mapper = mapper;
            _smsProvidersRepository = smsProvidersRepository;
            _settingsService = settingsService;
            // The log service is built here from the injected settings service rather than
            // injected itself, so both use the same settings instance.
            _logService = new LogService(_settingsService);
        }

        public async Task<ResultItem> GetSmsSettings()
        {
            try
            {
                // The only filter is IsDeleted == 0, so if several rows match, the repository's
                // Get decides which one is used.
                var smsProvider = await _smsProvidersRepository.Get(p => p.IsDeleted == 0);

                if (smsProvider == null)
                {
                    // No active row is still a success, with a null Data, so callers must handle
                    // an empty configuration.
                    return new ResultItem()
                    {
                        IsOk = true
                    };
                }

                // The stored JSON has two levels: the outer object holds the enum and a
                // smsProvider string, and that string is itself JSON holding the settings.
                var entity = JsonHelper.Instance.DeserializeObject<SmsProviderItem>(smsProvider.JSON);

                var item = new SLSmsProviderItem()
                {
                    smsProviderEnum = (Model.Enums.SLSmsProviderEnum)entity.smsProviderEnum,
                    smsProvider = JsonHelper.Instance.DeserializeObject<SLSmsSettingsItem>(entity.smsProvider)
                };

                return new ResultItem()
                {
                    IsOk = true,
                    Data = item
                };
            }
            catch (Exception ex)
            {
                // The exception is logged with code 8135 under this class's name.
                LogHelper.Instance.Write(ex.ToString(), 8135, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                // On any failure this returns a default ResultItem without Data, after logging;
                // the exception is not rethrown.
                return new ResultItem();
            }
        }

        public async Task<ResultItem> AddOrUpdateSettingsAsync(SmsProviderItem smsProviderItem)
        {
            // This is the same lookup as in GetSmsSettings, so an update changes the row that is
            // read back.
            var smsProvider = await _smsProvidersRepository.Get(p => p.IsDeleted == 0);

            if (smsProvider != null) //Tabloda kaydı varsa Güncelleme yap.
            {
                // The nested settings are parsed here only to check ApiUrl; the whole submitted
                // item is what gets stored.
                var item = JsonHelper.Instance.DeserializeObject<SLSmsSettingsItem>(smsProviderItem.smsProvider);
                if (string.IsNullOrEmpty(item.ApiUrl) || string.IsNullOrWhiteSpace(item.ApiUrl))
                {
                    // A blank or whitespace ApiUrl replaces the stored configuration with an empty
                    // JSON object but keeps the row.
                    smsProvider.JSON = "{}";
                } else
                {
                    smsProvider.JSON = JsonHelper.Instance.SerializeObject(smsProviderItem);
                }

                smsProvider.ModifiedAt = DateTime.UtcNow;
                // An empty user GUID falls back to ApplicationConstants.AdminCreatedBy, so
                // ModifiedBy is never an empty GUID.
                smsProvider.ModifiedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

                if (await _smsProvidersRepository.Update(smsProvider) != null)
                {
                    // Writes made under the admin fallback identity skip the audit entry.
                    if (SessionHelper.User.User.ObjectGuid != Guid.Empty)
                    {
                        await _logService.AddSyslog(Model.Enums.SysEventLogChildEnum.LogChangeSMSSettings, new Model.DTOs.WebApiPrivate.SendSyslogMessageDto()
                        {
                            SamAccountName = SessionHelper.User.User.SamAccountName ?? "",
                        }, "SS-081");
                    }

                    return new ResultItem(true, null, MessageConstants.UpdateSuccess, HttpStatusCode.OK);
                }

                // A null result from Update counts as failure and is reported as BadRequest.
                return new ResultItem(false, null, MessageConstants.UpdateFail, HttpStatusCode.BadRequest);
            }

            // The insert path has no ApiUrl check, so the submitted item is stored as given even
            // when ApiUrl is blank.
            var entity = new t_SmsProviders();
            entity.Name = "Default Sms";
            entity.JSON = JsonHelper.Instance.SerializeObject(smsProviderItem);
            entity.IsDeleted = 0;
            entity.CreatedAt = DateTime.UtcNow;
            entity.CreatedBy = SessionHelper.User.User.ObjectGuid == Guid.Empty ? ApplicationConstants.AdminCreatedBy : SessionHelper.User.User.ObjectGuid;

            var smsProviderData = await _smsProvidersRepository.Add(entity);

            if (smsProviderData != null)
            {
                if (SessionHelper.User.User.ObjectGuid != Guid.Empty)
                {
                    await _logService.AddSyslog(Model.Enums.SysEventLogChildEnum.LogAddSMSSettings, new Model.DTOs.WebApiPrivate.SendSyslogMessageDto()
                    {
                        SamAccountName = SessionHelper.User.User.SamAccountName ?? "",
                    }, "SS-109");
                }

                return new ResultItem(true, null, MessageConstants.AddSuccess, HttpStatusCode.OK);
            }

            return new ResultItem(false, null, MessageConstants.AddFail, HttpStatusCode.BadRequest);
        }
    }
}
