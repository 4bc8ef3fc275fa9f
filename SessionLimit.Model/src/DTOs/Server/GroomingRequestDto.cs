/*
 * Asks for a grooming run, naming its kind with one GroomingTypeEnum value.
 */
using SessionLimit.Model.Enums;

namespace SessionLimit.Model.DTOs.Server
{
    public class GroomingRequestDto
    {
        public GroomingTypeEnum GroomingType { get; set; }
    }
}
