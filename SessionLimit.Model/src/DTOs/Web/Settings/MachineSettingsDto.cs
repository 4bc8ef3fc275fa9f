/*
 * Identifies a machine by computer name and machine id, flagging the primary one.
 */
namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class MachineSettingsDto
    {
        public bool isPrimary { get; set; }
        public string ComputerName { get; set; }
        public string MachineID { get; set; }
    }
}
