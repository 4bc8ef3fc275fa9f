/*
 * Declares reading SMS settings and upserting them from an SmsProviderItem.
 */
using SessionLimit.Model.Items;
using SMS.Provider.Item;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface ISmsProvidersService
    {
        Task<ResultItem> GetSmsSettings();
        Task<ResultItem> AddOrUpdateSettingsAsync(SmsProviderItem smsProviderItem);
    }
}
