/*
 * Picks a license type by id and carries optional offline and online license details.
 */
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class LicenseSettingsDto
    {
        [Required]
        public long SelectedLicenseType { get; set; }
        public OfflineLicenseSettingsDto OfflineLicense { get; set; }
        public OnlineLicenseDto OnlineLicense { get; set; }
    }
}
