using System.Net;

namespace SMS.Provider.Item
{
    /// <summary>
    /// Outcome of one send: whether it went out, the gateway's answer and the request that was made.
    /// </summary>
    public class SmsProviderResultItem
    {
        public bool IsSend { get; set; }

        public string Result { get; set; }

        public string Request { get; set; }

        public HttpStatusCode StatusCode { get; set; }
    }
}
