using System;

namespace SessionLimit.Web.Common.Items
{
    /// <summary>
    /// Password for the built-in user identified by ObjectGUID.
    /// </summary>
    public class BuiltInUserSettingsItem
    {
        /// <summary> 
        /// Пароль 
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Идентификатор пользователя
        /// </summary>
        public Guid ObjectGUID { get; set; }
    }
}
