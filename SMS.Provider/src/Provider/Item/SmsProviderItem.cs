using SMS.Provider.Enums;

namespace SMS.Provider.Item
{
    /// <summary>
    /// Stored SMS settings: which provider, and that provider's own settings as JSON.
    /// </summary>
    public class SmsProviderItem
    {
        public SmsProviderEnum smsProviderEnum { get; set; }

        public string smsProvider { get; set; }
    }
}
