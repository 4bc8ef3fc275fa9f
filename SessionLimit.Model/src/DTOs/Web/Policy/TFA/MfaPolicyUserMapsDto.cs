/*
 * Links one MFA policy, by MfaPolicyId, to lists of directory objects and users; unlike
 * ComputerUserMapsDto it has no computer list.
 */
using SessionLimit.Model.DTOs.Web.Role.Response;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Policy.TFA
{
    public class MfaPolicyUserMapsDto
    {
        public long? Id { get; set; }
        public long MfaPolicyId { get; set; }
        public List<ADSearchResponseDto> ADObjectList { get; set; }
        public List<ADSearchResponseDto> UserList { get; set; }
    }
}
