/*
 * Declares settings operations: a super admin password check, reading and upserting settings by
 * GUID, syslog and SMS text settings, offline and online license handling, the machine id, and
 * test mail, SMS and syslog sends.
 */
using Microsoft.AspNetCore.Http;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface ISettingsService
    {
        /// <summary>
        /// Returns a bare bool for the given password instead of a ResultItem.
        /// </summary>
        Task<bool> IsSuperAdminControl(string pPassword);
        Task<ResultItem> GetSettingsByGuid(Guid settingsGuid);
        Task<ResultItem> AddOrUpdateSettingsAsync(t_SettingsDto settingsDto);
        Task<ResultItem> AddOrUpdateSyslogSettings(SyslogSettingsDto syslogSetting);
        Task<ResultItem> DeleteSyslogSetting(Guid syslogSetting);
        Task<ResultItem> AddOrUpdateSmsTextSettingsAsync(t_SettingsDto settingsDto);
        /// <summary>
        /// Offline licenses arrive as an uploaded IFormFile, and online logins as an
        /// OnlineLicenseItem.
        /// </summary>
        Task<ResultItem> OfflineLicenseUpload(IFormFile licenseFile);
        Task<ResultItem> OnlineLicenseLogin(OnlineLicenseItem item);
        Task<ResultItem> GetMachineId();
        Task<ResultItem> GetOfflineLicenseInfo();
        Task<ResultItem> GetOnlineLicenseInfo();
        Task<ResultItem> GetOnlineLicenseCustomerInfo();
        Task<ResultItem> SendTestMail(TestMailDto notificationSettings);
        /// <summary>
        /// The phone number is passed separately from the SLSmsProviderItem.
        /// </summary>
        Task<ResultItem> SendTestSMS(SLSmsProviderItem smsProviderItem, string PhoneNumber);
        Task<ResultItem> GetLogSettingsScopes();
        Task<ResultItem> GetSyslogMessageSettings();
        Task<ResultItem> SyslogTest();
    }
}
