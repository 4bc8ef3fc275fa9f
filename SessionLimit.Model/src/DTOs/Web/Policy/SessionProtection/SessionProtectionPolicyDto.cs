/*
 * Holds one session protection policy: separate remote and interactive session limits, each a
 * short count with its own enable flag, plus an overall enabled switch.
 */
namespace SessionLimit.Model.DTOs.Web.Policy.SessionProtection
{
    public class SessionProtectionPolicyDto
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public short RemoteLimit { get; set; }
        public bool RemoteLimitEnabled { get; set; }
        public short InteractiveLimit { get; set; }
        public bool InteractiveLimitEnabled { get; set; }
        public bool Enabled { get; set; }
    }
}
