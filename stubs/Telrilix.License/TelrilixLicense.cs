// Stand-in for the maker's licence library Telrilix.License (not available here): only the types and members
// SessionLimit calls. Every licence check refuses (not valid, with a message); there is no key and no way to pass.
// It defines no ResultItem, JsonHelper or Singleton, and no extension methods: the project's own are used.
using System.Security.Cryptography;
using System.Text;
using Telrilix.License.Enumerations;
using Telrilix.License.Items;

namespace Telrilix.License.Enumerations
{
    public enum CacheDurationEnum
    {
        LicenseKeyInMemoryCache100Minute
    }
}

namespace Telrilix.License.Items
{
    public class LicenseCheckResultItem
    {
        public bool IsLicenseValid { get; set; }
        public string Message { get; set; }
    }

    public class OfflineLicenseInfoItem
    {
        public string LicenseData1 { get; set; }
        public string LicenseData2 { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPassword { get; set; }
        public int IsConfirm { get; set; }
        public string PrimaryLicense { get; set; }
    }

    public class OnlineLicenseInfoItem
    {
        public Guid ProductGuid { get; set; }
        public string ProductName { get; set; }
        public Guid ProductVersion { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPassword { get; set; }
        public string LoginAnonymousEmail { get; set; }
        public string LoginAnonymousPassword { get; set; }
        public string MachineID { get; set; }
    }

    /// <summary>
    /// Outcome of a check. Callers read it as isLicenseValid/message, as IsOk/Message, or as a (bool, string).
    /// </summary>
    public sealed class LicenseStatusItem
    {
        internal LicenseStatusItem(string message)
        {
            this.message = message;
        }

        public bool isLicenseValid => false;
        public string message { get; }
        public bool IsOk => isLicenseValid;
        public string Message => message;

        public static implicit operator (bool, string)(LicenseStatusItem item) => (item.isLicenseValid, item.message);
    }
}

namespace Telrilix.License.Helpers
{
    public class LicenseHelper
    {
        public const string NoLicenceMessage = "No licence.";

        public static LicenseHelper Instance { get; } = new LicenseHelper();

        private LicenseHelper() { }

        // No licence can be verified here: whatever the input, the answer is "not valid".
        public Task<LicenseStatusItem> CheckOfflineLicense(string productGuid, OfflineLicenseInfoItem licenseInfo, CacheDurationEnum cacheDuration = CacheDurationEnum.LicenseKeyInMemoryCache100Minute)
            => Task.FromResult(new LicenseStatusItem(NoLicenceMessage));

        public Task<LicenseStatusItem> CheckOnlineLicense(string productGuid, OnlineLicenseInfoItem licenseInfo, CacheDurationEnum cacheDuration = CacheDurationEnum.LicenseKeyInMemoryCache100Minute, bool forceOnline = false)
            => Task.FromResult(new LicenseStatusItem(NoLicenceMessage));

        /// <summary>
        /// A stable id of this machine: a hash of /etc/machine-id (or of the host name where that file is missing).
        /// </summary>
        public string GetMachineId()
        {
            string source = null;
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (source == null && File.Exists(path))
                    source = File.ReadAllText(path).Trim();
            if (string.IsNullOrEmpty(source))
                source = Environment.MachineName;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes("Telrilix.License.MachineId:" + source));
            return new Guid(hash.AsSpan(0, 16)).ToString().ToUpperInvariant();
        }
    }
}

// Namespaces the project imports although it uses nothing visible from them; a placeholder keeps each `using` valid.
namespace Telrilix.License.Generics
{
    internal static class NamespacePlaceholder { }
}

namespace Telrilix.License.Interfaces
{
    internal static class NamespacePlaceholder { }
}

namespace Telrilix.License.Extention
{
    internal static class NamespacePlaceholder { }
}
