using SMS.Provider.Enums;
using SMS.Provider.Helpers;
using SMS.Provider.Models;
using SMS.Provider.Models.Interface;

namespace SMS.Provider.Extentions
{
    public static class SmsProviderExtentions
    {
        /// <summary>
        /// Builds the provider of the given kind from its settings JSON. Kinds that this library has no
        /// sender for give null.
        /// </summary>
        public static ISmsProvider ToJsonStringToSmsProviderSP(this SmsProviderEnum smsProviderEnum, string json)
        {
            switch (smsProviderEnum)
            {
                case SmsProviderEnum.GenericProvider:
                    return JsonHelper.Instance.DeserializeObject<GenericProvider>(json);
                case SmsProviderEnum.NetGSM:
                    return JsonHelper.Instance.DeserializeObject<NetGSM>(json);
                case SmsProviderEnum.TTMesajOTP:
                    return JsonHelper.Instance.DeserializeObject<TTMesajOTP>(json);
                default:
                    return null;
            }
        }
    }
}
