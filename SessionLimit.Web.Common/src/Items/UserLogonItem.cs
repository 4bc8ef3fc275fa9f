namespace SessionLimit.Web.Common.Items
{
    /// <summary>
    /// Модель входа
    /// </summary>
    public class UserLogonItem
    {
        /// <summary> 
        /// Домен пользователя
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Имя пользователя
        /// </summary> 
        public string UserName { get; set; }

        /// <summary> 
        /// Пароль 
        /// </summary>
        public string Password { get; set; }
    }
}
