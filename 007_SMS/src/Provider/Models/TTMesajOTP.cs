using SMS.Provider.Constants;
using SMS.Provider.CustomAttribute;
using SMS.Provider.Enums;
using SMS.Provider.Extentions;
using SMS.Provider.Generics;
using SMS.Provider.Item;
using SMS.Provider.Models.Interface;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net.Http;
using System.Threading.Tasks;

namespace SMS.Provider.Models
{
    /// <summary>
    /// OTP provider settings. The provider holds credentials, an originator and a token.
    /// </summary>
    public class TTMesajOTP : ISmsProvider
    {
        [InputProperty(1, nameof(ApiUrl), TypesConstants.STRING)]
        public string ApiUrl { get; set; }

        [InputProperty(2, nameof(Originator), TypesConstants.STRING)]
        public string Originator { get; set; }

        [InputProperty(3, nameof(UserName), TypesConstants.STRING, "User Name")]
        public string UserName { get; set; }

        [InputProperty(4, nameof(Password), TypesConstants.STRING)]
        public string Password { get; set; }

        [InputProperty(5, nameof(Token), TypesConstants.STRING)]
        public string Token { get; set; }

        [NotMapped]
        public string Message { get; set; }

        [NotMapped]
        public List<string> Phones { get; set; }
        /// <summary>
        /// Returns a result with default values without making any request.
        /// </summary>
        public async Task<SmsProviderResultItem> SendMessage()
        {
            SmsProviderResultItem res = new SmsProviderResultItem();

            return res;
        }

        /// <summary>
        /// Holds a gateway response with status, credit and message fields.
        /// </summary>
        class SmsSonuc
        {
            public string Sonuc { get; set; }

            public string Kontor { get; set; }

            public string Message { get; set; }
        }
    }
}
