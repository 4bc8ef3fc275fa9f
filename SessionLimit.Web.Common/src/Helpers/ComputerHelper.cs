using System.Net.NetworkInformation;

namespace SessionLimit.Web.Common.Helpers
{
    public class ComputerHelper : Generic.Singleton<ComputerHelper>
    {
        /// <summary>
        /// Pings the address count times (4 when null) with a 32-byte payload and a 1 second
        /// timeout, like the Windows ping command.
        /// </summary>
        public async Task<List<PingReply>> PingToMachineAsync(string ipAddress, int? count = null)
        {
            var replies = new List<PingReply>();
            var buffer = new byte[32];

            using (var ping = new Ping())
            {
                for (int i = 0; i < (count ?? 4); i++)
                {
                    replies.Add(await ping.SendPingAsync(ipAddress, 1000, buffer));
                }
            }

            return replies;
        }
    }
}
