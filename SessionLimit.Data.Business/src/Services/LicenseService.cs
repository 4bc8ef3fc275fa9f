/*
 * Checks whether the product's license is valid by reading the stored license settings record,
 * deserializing its JSON and handing either the offline or the online license details to the
 * license helper. The helper's verdict comes back as a valid flag plus a message. The async and
 * sync checks follow the same branches, but the sync one resolves the settings service through
 * ServiceHelper and blocks on it. A third method decrypts the stored online customer credentials
 * and logs in again through the settings service, reporting only success or failure.
 */
using Telrilix.License.Extention;
using Telrilix.License.Generics;
using Telrilix.License.Helpers;
using Telrilix.License.Items;
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Enums;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace SessionLimit.Data.Business.Services
{
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// Turns the stored offline license DTO into the item type the license helper checks, using
        /// a mapping registered with the mapper.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Supplies the license settings record to CheckLicenseAsync and
        /// OnlineLicenseCheckGrooming; CheckLicense fetches its own instance instead.
        /// </summary>
        private readonly ISettingsService _settingsService;
        public LicenseService(IMapper mapper, ISettingsService settingsService)
        {
            _mapper = mapper;
            _settingsService = settingsService;
        }
        /// <summary>
        /// Only the settings read is awaited; the helper calls are blocked on, and Task.FromResult
        /// wraps results that are already built.
        /// </summary>
        public async Task<LicenseCheckResultItem> CheckLicenseAsync()
        {
            var ssStngs = await _settingsService.GetSettingsByGuid(SettingsType.LicenseSettings);
            if (ssStngs != null && ssStngs.Data != null)
            {
                // Data is cast straight to t_SettingsDto, so a record holding another type throws
                // here. If the JSON deserializes to null, ss?. yields null, neither branch
                // matches, and the not-found result follows.
                LicenseSettingsDto? ss = JsonHelper.Instance.DeserizalizeObject<LicenseSettingsDto>(((Model.DTOs.Entity.t_SettingsDto)ssStngs.Data).JSON);
                if (ss?.SelectedLicenseType == 15002) //offline
                {
                    OfflineLicenseSettingsDto? offlineLicense = ss.OfflineLicense;
                    OfflineLicenseInfoItem licenseInfoItem = _mapper.Map<OfflineLicenseInfoItem>(offlineLicense);
                    // Blocks until the helper's task completes; its tuple's isLicenseValid and
                    // message are copied into the result unchanged.
                    var result = LicenseHelper.Instance.CheckOfflineLicense(ApplicationStatics.ProcudctGUIDStr, licenseInfoItem, Telrilix.License.Enumerations.CacheDurationEnum.LicenseKeyInMemoryCache100Minute).GetAwaiter().GetResult();
                    return await Task.FromResult(new LicenseCheckResultItem() { IsLicenseValid = result.isLicenseValid, Message = result.message });
                }
                else if (ss?.SelectedLicenseType == 15001 && ss != null && ss.OnlineLicense != null) //online
                {
                    OnlineLicenseDto? onlineLicense = ss.OnlineLicense;
                    // The customer email and password are decrypted with ProcudctGUIDStr as the
                    // key and the anonymous login pair with ProcudctGUID.ToString(); the other
                    // fields are copied as stored.
                    OnlineLicenseInfoItem licenseInfoItem = new OnlineLicenseInfoItem()
                    {
                        ProductGuid = onlineLicense.ProductGuid,
                        ProductName = onlineLicense.ProductName,
                        ProductVersion = onlineLicense.ProductVersion,
                        CustomerEmail = onlineLicense.CustomerEmail.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                        CustomerPassword = onlineLicense.CustomerPassword.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                        LoginAnonymousEmail = onlineLicense.LoginAnonymousEmail.ToDecrypt(ApplicationStatics.ProcudctGUID.ToString()),
                        LoginAnonymousPassword = onlineLicense.LoginAnonymousPassword.ToDecrypt(ApplicationStatics.ProcudctGUID.ToString()),
                        MachineID = onlineLicense.MachineID
                    };

                    // Blocks on the helper's task through .Result; the final false argument is
                    // passed through unchanged.
                    var result = LicenseHelper.Instance.CheckOnlineLicense(ApplicationStatics.ProcudctGUIDStr, licenseInfoItem, Telrilix.License.Enumerations.CacheDurationEnum.LicenseKeyInMemoryCache100Minute, false).Result;

                    // Only a failure message is passed through MessageConstants.CheckLanguage; a
                    // valid result keeps the helper's raw message.
                    if (result.isLicenseValid == false)
                    {
                        return await Task.FromResult(new LicenseCheckResultItem() { IsLicenseValid = false, Message = MessageConstants.CheckLanguage(result.message) });
                    }

                    return await Task.FromResult(new LicenseCheckResultItem() { IsLicenseValid = result.isLicenseValid, Message = result.message });
                }
            }
            // Reached when the record or its Data is null, the JSON gives null, the online type
            // has no OnlineLicense, or SelectedLicenseType is neither 15001 nor 15002.
            return await Task.FromResult(new LicenseCheckResultItem() { IsLicenseValid = false, Message = MessageConstants.LicenseNotFound });
        }
        /// <summary>
        /// Synchronous twin of CheckLicenseAsync with the same branches and messages. It returns
        /// items directly, and it blocks on GetSettingsByGuid through .Result.
        /// </summary>
        public LicenseCheckResultItem CheckLicense()
        {
            var ssStngs = ServiceHelper.GetService<ISettingsService>().GetSettingsByGuid(SettingsType.LicenseSettings).Result;
            if (ssStngs != null && ssStngs.Data != null)
            {
                LicenseSettingsDto? ss = JsonHelper.Instance.DeserizalizeObject<LicenseSettingsDto>(((Model.DTOs.Entity.t_SettingsDto)ssStngs.Data).JSON);
                if (ss?.SelectedLicenseType == 15002) //offline
                {
                    OfflineLicenseSettingsDto? offlineLicense = ss.OfflineLicense;
                    // Uses the same mapping as the async path, so both checks send the helper
                    // identical offline items.
                    OfflineLicenseInfoItem licenseInfoItem = _mapper.Map<OfflineLicenseInfoItem>(offlineLicense);
                    var result = LicenseHelper.Instance.CheckOfflineLicense(ApplicationStatics.ProcudctGUIDStr, licenseInfoItem, Telrilix.License.Enumerations.CacheDurationEnum.LicenseKeyInMemoryCache100Minute).GetAwaiter().GetResult();
                    return new LicenseCheckResultItem() { IsLicenseValid = result.isLicenseValid, Message = result.message };
                }
                else if (ss?.SelectedLicenseType == 15001 && ss != null && ss.OnlineLicense != null) //online
                {
                    OnlineLicenseDto? onlineLicense = ss.OnlineLicense;
                    OnlineLicenseInfoItem licenseInfoItem = new OnlineLicenseInfoItem()
                    {
                        ProductGuid = onlineLicense.ProductGuid,
                        ProductName = onlineLicense.ProductName,
                        ProductVersion = onlineLicense.ProductVersion,
                        CustomerEmail = onlineLicense.CustomerEmail.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                        CustomerPassword = onlineLicense.CustomerPassword.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                        LoginAnonymousEmail = onlineLicense.LoginAnonymousEmail.ToDecrypt(ApplicationStatics.ProcudctGUID.ToString()),
                        LoginAnonymousPassword = onlineLicense.LoginAnonymousPassword.ToDecrypt(ApplicationStatics.ProcudctGUID.ToString()),
                        MachineID = onlineLicense.MachineID
                    };
                    var result = LicenseHelper.Instance.CheckOnlineLicense(ApplicationStatics.ProcudctGUIDStr, licenseInfoItem, Telrilix.License.Enumerations.CacheDurationEnum.LicenseKeyInMemoryCache100Minute, false).Result;

                    // As in the async path, an invalid result has its message passed through
                    // CheckLanguage and a valid one keeps the raw text.
                    if (result.isLicenseValid == false)
                    {
                        return new LicenseCheckResultItem() { IsLicenseValid = false, Message = MessageConstants.CheckLanguage(result.message) };
                    }

                    return new LicenseCheckResultItem() { IsLicenseValid = result.isLicenseValid, Message = result.message };
                }
            }
            // Same fall-through cases as the async method, with the same not-found message.
            return new LicenseCheckResultItem() { IsLicenseValid = false, Message = MessageConstants.LicenseNotFound };
        }

        /// <summary>
        /// Logs into the online license service again with the stored customer credentials. Any
        /// exception in the steps, including a null record, Data that is not t_SettingsDto or JSON
        /// that gives null, ends in the catch block as a false result.
        /// </summary>
        public async Task<ResultItem> OnlineLicenseCheckGrooming()
        {
            try
            {
                var serviceResult = await _settingsService.GetSettingsByGuid(SettingsType.LicenseSettings);
                var entity = serviceResult.Data as Model.DTOs.Entity.t_SettingsDto;
                var licenseSettings = JsonHelper.Instance.DeserizalizeObject<LicenseSettingsDto>(entity.JSON);

                // With no online license stored, this reports success without attempting any
                // login.
                if (licenseSettings.OnlineLicense is null)
                    return new ResultItem(true, null, string.Empty, HttpStatusCode.OK, string.Empty);

                var loginInfo = new OnlineLicenseItem
                {
                    Email = licenseSettings.OnlineLicense.CustomerEmail.ToDecrypt(ApplicationStatics.ProcudctGUID.ToString()),
                    Password = licenseSettings.OnlineLicense.CustomerPassword.ToDecrypt(ApplicationStatics.ProcudctGUID.ToString())
                };

                var response = await _settingsService.OnlineLicenseLogin(loginInfo);

                // The status is OK whatever the login outcome; only the first argument,
                // response.IsOk, carries success.
                return new ResultItem(response.IsOk, null, string.Empty, HttpStatusCode.OK, string.Empty);
            }
            catch (Exception ex)
            {
                // Logs the full exception text with code 8077 and the declaring type's name before
                // returning failure.
                Web.Common.Generic.Singleton<LogHelper>.Instance.Write(ex.ToString(), 8077, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                // Failure is signalled by false alone; the status code stays OK, as on the success
                // paths.
                return await Task.FromResult(new ResultItem(false, null, string.Empty, HttpStatusCode.OK, string.Empty));
            }
        }
    }
}
