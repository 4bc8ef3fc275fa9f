using SessionLimit.Web.Common.Items;
using SessionLimit.Web.Common.Service;

namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// Public entry to the internal SyslogService.
    /// </summary>
    public class SyslogHelper : Generic.Singleton<SyslogHelper>
    {
        /// <summary>
        /// Sends one message; the result tells whether it went out and, if not, why.
        /// </summary>
        public (bool, string) Send(SyslogMessageItem messageItem)
        {
            return new SyslogService(messageItem).Send();
        }
    }
}
