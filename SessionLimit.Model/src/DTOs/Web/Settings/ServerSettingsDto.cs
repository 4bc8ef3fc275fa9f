/*
 * Carries the same grooming fields as GroomingSettingsDto plus a DataTypeInputInfo string, without
 * the IsValid flag.
 */
namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class ServerSettingsDto
    {
        public string DataTypeInputInfo { get; set; }
        public int DataAge { get; set; }
        public int Period { get; set; }
        public int NumberOfRecordsToBeDeleted { get; set; }
        public bool Disabled { get; set; }
    }
}
