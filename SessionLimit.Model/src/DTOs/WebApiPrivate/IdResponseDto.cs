/*
 * Returns the domain ids of a user and a computer, along with the user id and the computer id.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class IdResponseDto
    {
        public long ComputerDomainId { get; set; }
        public long UserDomainId { get; set; }
        public long UserId { get; set; }
        public long ComputerId { get; set; }
    }
}
