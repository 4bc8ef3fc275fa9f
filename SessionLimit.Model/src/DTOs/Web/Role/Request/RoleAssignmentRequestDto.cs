using SessionLimit.Model.DTOs.Web.Role.Response;
using System;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Role.Request
{
    /// <summary>
    /// Both GUIDs are plain Guid with no annotation, so an empty GUID passes, and the list may be
    /// null.
    /// </summary>
    public class RoleAssignmentRequestDto
    {
        /// <summary>
        /// GUID of the domain.
        /// </summary>
        public Guid DomainObjectGuid { get; set; }

        /// <summary>
        /// GUID of the role.
        /// </summary>
        public Guid RoleObjectGuid { get; set; }

        /// <summary>
        /// List of Active Directory search responses.
        /// </summary>
        public List<ADSearchResponseDto> ADSearchResponseDto { get; set; }
    }

}
