/*
 * Holds the settings of a form-posting SMS endpoint: URL, originator, user name, password and
 * token. SendMessage sends each phone number as its own POST through one shared HttpClient.
 * Request, StatusCode and Result are overwritten on every pass, so the returned item describes the
 * last number sent. IsSend only ever moves to true. An exception stops the loop and leaves earlier
 * values in place, except Result.
 */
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
        /// Posts its own fields, the phone and the message as a form to ApiUrl, once per phone number.
        /// A success status of any request counts as sent; Result keeps the last response.
        /// </summary>
        public async Task<SmsProviderResultItem> SendMessage()
        {
            // Starts with defaults; if Phones is empty the item comes back unchanged.
            SmsProviderResultItem res = new SmsProviderResultItem();

            try
            {
                // One client serves all iterations and is disposed after the loop.
                using (var client = new HttpClient())
                {
                    // A null Phones list throws here and ends in the catch.
                    foreach (var phone in Phones)
                    {
                        var content = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            { "username", UserName }, { "password", Password }, { "originator", Originator },
                            { "token", Token }, { "phone", phone }, { "message", Message }
                        });
                        // Records only the URL and phone, not the credentials in the form body.
                        res.Request = ApiUrl + " phone=" + phone;

                        // Each response is disposed before the next number is posted.
                        using (var response = await client.PostAsync(ApiUrl, content))
                        {
                            res.StatusCode = response.StatusCode;
                            res.Result = await response.Content.ReadAsStringAsync();
                            if (response.IsSuccessStatusCode)
                            {
                                res.IsSend = true;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // IsSend is left as it was, so it can still be true from an earlier number while
                // Result holds the exception message.
                res.Result = ex.Message;
            }

            return res;
        }

        class SmsSonuc
        {
            public string Sonuc { get; set; }

            public string Kontor { get; set; }

            public string Message { get; set; }
        }
    }
}
