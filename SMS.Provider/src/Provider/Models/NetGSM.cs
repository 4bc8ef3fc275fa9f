/*
 * Sends an SMS to each number in Phones with a GET request whose query string carries the user
 * code, password, number, message and message header, all escaped. It uses a fixed endpoint when
 * ApiUrl is empty. A send counts as done when the first space-separated piece of the response is
 * "00". IsSend becomes true if any number succeeds, and Result keeps the response of the last
 * number. An exception stops the loop and replaces Result with its message.
 */
using Newtonsoft.Json;
using SMS.Provider.Constants;
using SMS.Provider.CustomAttribute;
using SMS.Provider.Enums;
using SMS.Provider.Extentions;
using SMS.Provider.Generics;
using SMS.Provider.Helpers;
using SMS.Provider.Item;
using SMS.Provider.Models.Interface;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace SMS.Provider.Models
{
    public class NetGSM : ISmsProvider
    {
        /// <summary>
        /// When empty, SendMessage writes the default endpoint back into this property.
        /// </summary>
        [InputProperty(1, nameof(ApiUrl), TypesConstants.STRING)]
        public string ApiUrl { get; set; }

        [InputProperty(2, nameof(UserName), TypesConstants.STRING, "User Name")]
        public string UserName { get; set; }

        [InputProperty(3, nameof(Password), TypesConstants.STRING)]
        public string Password { get; set; }

        [InputProperty(4, nameof(Originator), TypesConstants.STRING)]
        public string Originator { get; set; }

        [NotMapped]
        public string Message { get; set; }

        [NotMapped]
        public List<string> Phones { get; set; }
        /// <summary>
        /// Each number gets its own synchronous request inside an async method, so the whole loop
        /// blocks the calling thread.
        /// </summary>
        public async Task<SmsProviderResultItem> SendMessage()
        {
            SmsProviderResultItem itr = new SmsProviderResultItem();

            try
            {
                if (string.IsNullOrEmpty(ApiUrl))
                {
                    ApiUrl = "https://api.netgsm.com.tr/sms/send/otp/";
                }

                string IlkParametre = " ";
                int YanıtCodeIndex = 0;
                string TamamlandıCodeAsStr = "00";
                // A null Phones list throws here; the catch reports the exception message as
                // Result.
                foreach (var itrMessage in Phones)
                {
                    // Uses "&" when ApiUrl already has a query and "?" otherwise, so a URL ending
                    // in ".../otp/" becomes ".../otp/?usercode=...".
                    StringBuilder completedRxUrl = new StringBuilder(ApiUrl).Append(ApiUrl.Contains("?") ? "&" : "?");
                    // Null values become empty strings before escaping, so every parameter is
                    // always present in the query.
                    completedRxUrl.Append("usercode=" + Uri.EscapeDataString(UserName ?? "") + "&password=" + Uri.EscapeDataString(Password ?? "") + "&gsmno=" + Uri.EscapeDataString(itrMessage ?? "") + "&message=" + Uri.EscapeDataString(Message ?? "") + "&msgheader=" + Uri.EscapeDataString(Originator ?? ""));
                    string smsSonuc = "";

                    var request = (HttpWebRequest)WebRequest.Create(completedRxUrl.ToString());
                    // Lets the endpoint answer gzip-compressed; the reader then sees plain text.
                    request.AutomaticDecompression = DecompressionMethods.GZip;

                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        smsSonuc = reader.ReadToEnd();
                    }

                    // A response such as "00 123456" splits into a first piece "00", which marks
                    // the send as successful; an empty result from SplitStr would make the index
                    // below throw.
                    string[] dizi = smsSonuc.SplitStr(IlkParametre).ToArray();
                    if (dizi[YanıtCodeIndex].ToString() == TamamlandıCodeAsStr)
                    {
                        itr.IsSend = true;
                    }

                    // Overwritten on each pass, and IsSend is never reset, so one earlier success
                    // stays true even if later numbers fail.
                    itr.Result = smsSonuc;
                }
            }
            catch (Exception ex)
            {
                // Any results from earlier numbers are lost; IsSend is set false even if an
                // earlier number succeeded.
                itr.Result = ex.Message;
                itr.IsSend = false;
            }

            return itr;
        }
    }
}
