/*
 * Records an action by its required type and status scope ids, optionally tied to a computer or a
 * session, with the matching scope, computer and session DTOs.
 */
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Entity
{
    public class t_ActionsDto : DtoBase
    {
        [Required]
        public long ActionTypeScopeId { get; set; }

        [Required]
        public long ActionStatusScopeId { get; set; }
        public long? ComputerId { get; set; }
        public long? SessionId { get; set; }

        public t_ScopesDto ActionStatusScope { get; set; }
        public t_ScopesDto ActionTypeScope { get; set; }
        public t_ComputersDto Computer { get; set; }
        public t_SessionsDto Session { get; set; }
    }
}
