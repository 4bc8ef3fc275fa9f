/*
 * Two shapes for the latest activity. One groups a user, a computer and their event list. The
 * other flattens a user's most recent logon and event into a single row.
 */
using SessionLimit.Model.DTOs.Entity;

namespace SessionLimit.Model.DTOs.Web.Event
{
    public class LastEventResponseDto
    {
        public t_UsersDto User { get; set; }
        public t_ComputersDto Computer { get; set; }
        public List<t_EventsDto> EventList { get; set; }
    }

    public class UsersLastEventDto
    {
        public long UserId { get; set; }
        public string Username { get; set; }
        public string UserDomainName { get; set; }
        /// <summary>
        /// Nullable, like the two dates below, so a row can exist without a recorded logon computer
        /// or event.
        /// </summary>
        public long? LastLogonComputerId { get; set; }
        public string LastLogonComputerName { get; set; }
        public string LastLogonComputerIp { get; set; }
        public DateTime? LastEventDatetime { get; set; }
        public DateTime? LastLogonDatetime { get; set; }
        public string LastEventName { get; set; }
        public string DomainController { get; set; }
    }

}
