/*
 * Describes one IP address entry of a policy: a start address, optionally a subnet or an end
 * address, and separate remote and interactive flags.
 */
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Web.Policy.SessionProtection
{
    public class IPAddressDto
    {
        public long? Id { get; set; }
        public long PolicyId { get; set; }
        public long IPTypeScopeId { get; set; }
        /// <summary>
        /// IPRangeStart must be non-empty and at most 20 characters to pass validation.
        /// </summary>
        [Required]
        [MaxLength(20)]
        public string IPRangeStart { get; set; }
        [MaxLength(3)]
        public string IPSubnetRange { get; set; }
        [MaxLength(20)]
        public string IPRangeEnd { get; set; }
        public bool RemoteLimitEnabled { get; set; }
        public bool InteractiveLimitEnabled { get; set; }
    }
}
