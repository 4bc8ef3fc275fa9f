/*
 * Adds a helper that sends a dictionary as a form-urlencoded body with POST or PUT and returns a
 * tuple of success flag, response body and error message.
 */
using Newtonsoft.Json;
using SMS.Provider.Extentions;
using SMS.Provider.Constants;
using SMS.Provider.Generics;
using SMS.Provider.Item;
using SMS.Provider.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using SMS.Provider.Models;
using SMS.Provider.Enums;
using SMS.Provider.Models.Interface;
using SMS.Provider.CustomAttribute;
using System.Net.Http;
using System.Net.Http.Headers;
using SMS.ProviderDotNet.Enums;
using System.Threading.Tasks;

namespace SMS.ProviderDotNet.Extentions
{
    public static class HttpExtentions
    {
        /// <summary>
        /// Any method other than POST or PUT sends nothing and returns (true, "", "").
        /// </summary>
        public static async Task<(bool, string, string)> SendRequestUrlEncodedAsync(this HttpClient client, string apiUrl, HttpMethodTypeEnum httpMethod, Dictionary<string, string> content)
        {
            string response = string.Empty;
            try
            {
                var formContent = new FormUrlEncodedContent(content);
                // Sets the content type header to the library constant for form encoding.
                formContent.Headers.ContentType = new MediaTypeHeaderValue(SmsProviderConstants.Instance.WWW_Form_UrlEncoded);

                HttpResponseMessage result = null;
                switch (httpMethod)
                {
                    case HttpMethodTypeEnum.POST:
                        result = await client.PostAsync(apiUrl, formContent);
                        break;
                    case HttpMethodTypeEnum.PUT:
                        result = await client.PutAsync(apiUrl, formContent);
                        break;
                    default:
                        break;
                }

                // An HTTP error status does not count as failure; its body is returned with the
                // flag true, because only exceptions produce false.
                if (result != null)
                {
                    response = await result.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                // At this point response is usually still empty, so the error text in the third
                // element is what the caller can use.
                return (false, response, ex.Message);
            }

            return (true, response, string.Empty);
        }
    }
}
