/*
 * Logs a denied activity, where the activity type scope, computer and user ids are required and
 * the event id is optional, each paired with its DTO.
 */
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Entity
{
    public class t_ActivityDeniedLogsDto : DtoBase
    {
        [Required]
        public long ActivityTypeScopeId { get; set; }

        [Required]
        public long ComputerId { get; set; }

        [Required]
        public long UserId { get; set; }
        public long? EventId { get; set; }

        public t_ScopesDto ActivityTypeScope { get; set; }
        public t_ComputersDto Computer { get; set; }
        public t_EventsDto Event { get; set; }
        public t_UsersDto User { get; set; }
    }
}
