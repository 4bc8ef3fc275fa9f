/*
 * Data grooming settings: data age, period and number of records to delete as ints, plus disabled
 * and valid flags.
 */
namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class GroomingSettingsDto
    {
        public int DataAge { get; set; }
        public int Period { get; set; }
        public int NumberOfRecordsToBeDeleted { get; set; }
        public bool Disabled { get; set; }
        public bool IsValid { get; set; }
    }
}
