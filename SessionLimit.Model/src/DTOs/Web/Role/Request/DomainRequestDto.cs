using System;

namespace SessionLimit.Model.DTOs.Web.Role.Request
{
    /// <summary>
    /// No annotation here rejects an empty SearchKey or an empty Guid.
    /// </summary>
    public class DomainRequestDto
    {
        // Search keyword
        public string SearchKey { get; set; }

        // ObjectGuid of the domain
        public Guid DomainObjectGuid { get; set; }
    }
}
