/*
 * Online license data: product name and GUID, a product version stored as a Guid, the machine id,
 * and anonymous and customer e-mail and password pairs.
 */
using System;

namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class OnlineLicenseDto
    {
        public string ProductName { get; set; }
        public string LoginAnonymousEmail { get; set; }
        public string LoginAnonymousPassword { get; set; }
        public Guid ProductGuid { get; set; }
        public Guid ProductVersion { get; set; }
        public string MachineID { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPassword { get; set; }
    }
}
