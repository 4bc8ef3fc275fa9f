using SMS.Provider.Extentions;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace SMS.Provider.Item
{
    /// <summary>
    /// A request fully described by settings (used to fetch a token before sending). The header text
    /// has the same "key:value" form as GenericProvider.Header.
    /// </summary>
    public class GenericRequestItem
    {
        public string MethodType { get; set; }
        public string ApiUrl { get; set; }
        public string HttpAccept { get; set; }
        public string ContentType { get; set; }
        public string Header { get; set; }
        public string RequestBody { get; set; }

        /// <summary>
        /// Sends the request; gives (true, response body) for a success status, otherwise (false, body or error).
        /// </summary>
        public async Task<(bool, string)> SendRequest()
        {
            try
            {
                using (var client = new HttpClient())
                using (var request = new HttpRequestMessage(new HttpMethod(MethodType.ToUpperEng()), ApiUrl))
                {
                    if (!string.IsNullOrEmpty(HttpAccept))
                        request.Headers.TryAddWithoutValidation("Accept", HttpAccept);

                    Header.HeadersParse().ForEach(x => request.Headers.TryAddWithoutValidation(x.Item1, x.Item2));

                    if (request.Method != HttpMethod.Get && RequestBody != null)
                    {
                        request.Content = new StringContent(RequestBody);
                        if (!string.IsNullOrEmpty(ContentType))
                        {
                            request.Content.Headers.Remove("Content-Type");
                            request.Content.Headers.TryAddWithoutValidation("Content-Type", ContentType);
                        }
                    }

                    using (var response = await client.SendAsync(request))
                    {
                        return (response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
