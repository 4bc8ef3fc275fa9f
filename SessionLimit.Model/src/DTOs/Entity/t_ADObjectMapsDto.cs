/*
 * Holds one map entry that ties an AD object, by its required id, to an optional user or computer,
 * with the related DTOs alongside.
 */
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Entity
{
    public class t_ADObjectMapsDto : DtoBase
    {

        [Required]
        public long ADObjectId { get; set; }

        public long? UserId { get; set; }

        public long? ComputerId { get; set; }

        public t_ADObjectsDto ADObject { get; set; }

        public t_ComputersDto Computer { get; set; }

        public t_UsersDto User { get; set; }
    }
}
