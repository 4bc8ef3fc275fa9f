/*
 * A tree node with key, label and data text whose Children list holds nested nodes of the same
 * type.
 */
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class LogSettingsScopesDto
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Data { get; set; }
        public List<LogSettingsScopesDto> Children { get; set; }
    }
}
