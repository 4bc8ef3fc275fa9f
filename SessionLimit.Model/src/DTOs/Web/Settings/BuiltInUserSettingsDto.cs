/*
 * Holds a built-in user's GUID and password, with an IsValid flag.
 */
using System;

namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class BuiltInUserSettingsDto
    {
        public string Password { get; set; }
        public Guid ObjectGUID { get; set; }
        public bool IsValid { get; set; }
    }
}
