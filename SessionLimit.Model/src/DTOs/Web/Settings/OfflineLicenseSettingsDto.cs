/*
 * Offline license input: two license data strings, customer credentials, a primary license string,
 * and IsConfirm held as an int rather than a bool.
 */
namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class OfflineLicenseSettingsDto
    {
        public string LicenseData1 { get; set; }
        public string LicenseData2 { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPassword { get; set; } 
        public int IsConfirm { get; set; }
        public string PrimaryLicense { get; set; }
    }
}
