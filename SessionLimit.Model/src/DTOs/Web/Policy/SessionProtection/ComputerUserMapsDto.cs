/*
 * Links one policy, by PolicyId, to three lists of directory objects, general AD objects,
 * computers and users, each entry an ADSearchResponseDto.
 */
using SessionLimit.Model.DTOs.Web.Role.Response;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Policy.SessionProtection
{
    public class ComputerUserMapsDto
    {
        public long? Id { get; set; }
        public long PolicyId { get; set; }
        public List<ADSearchResponseDto> ADObjectList { get; set; }
        public List<ADSearchResponseDto> ComputerList { get; set; }
        public List<ADSearchResponseDto> UserList { get; set; }
    }
}
