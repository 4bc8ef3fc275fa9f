/*
 * Reports a login outcome. Both constructors start out as a success with the message "Success" and
 * a domain connection marked successful.
 */
using System;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class LoginResultItem
    {
        public LoginResultItem()
        {
            IsSuccess = true;
            IsDomainConnectionSuccess = true;
            Message = "Success";
            UserObjectGUID = Guid.Empty;
        }
        /// <summary>
        /// Stores the given user GUID as it is, so a null argument leaves UserObjectGUID null.
        /// </summary>
        public LoginResultItem(Guid? userObjectGUID)
        {
            IsSuccess = true;
            IsDomainConnectionSuccess = true;
            Message = "Success";
            UserObjectGUID = userObjectGUID;
        }

        public bool IsSuccess { get; set; }
        public string Message { get; set; }

        public bool IsDomainConnectionSuccess { get; set; }
        public Guid? UserObjectGUID { get; set; }
    }

}
