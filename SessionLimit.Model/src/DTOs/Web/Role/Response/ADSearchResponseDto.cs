using System;
using System.Linq;

namespace SessionLimit.Model.DTOs.Web.Role.Response
{
    // Represents the response from the Active Directory search
    public class ADSearchResponseDto
    {
        /// <summary>
        /// Numeric key alongside ObjectGuid; both ObjectGuid and ADObjectTypeId may be null.
        /// </summary>
        public long Id { get; set; }

        // Account name of the Active Directory object
        public string SamAccountName { get; set; }

        // Distinguished name of the Active Directory object
        public string DistinguishedName { get; set; }

        // Name of the Active Directory object
        public string Name { get; set; }

        // Type of the Active Directory object (e.g., User, Computer, Group)
        public string ObjectType { get; set; }
        // Unique identifier for the Active Directory object
        public Guid? ObjectGuid { get; set; }

        // ADObjectTypeId of the Active Directory object
        public long? ADObjectTypeId { get; set; }

        // Id of the domain the Active Directory object belongs to
        public long DomainId { get; set; }

        // Name of the domain the Active Directory object belongs to
        public string DomainName { get; set; }
        /// <summary>
        /// Nullable, so null stays distinct from false. The same type is reused in role assignment
        /// and policy map request lists.
        /// </summary>
        public bool? RemoteLimitEnabled { get; set; }
        public bool? InteractiveLimitEnabled { get; set; }
        public bool? IsProtected { get; set; }
    }
}
