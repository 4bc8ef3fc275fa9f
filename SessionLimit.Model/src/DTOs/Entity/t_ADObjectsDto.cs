/*
 * Describes an AD object by name, type scope and GUID, with its domain. Its map, policy-computer
 * and policy-user links are held as entity-model collections, not DTOs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;

namespace SessionLimit.Model.DTOs.Entity
{
    public class t_ADObjectsDto : DtoBase
    {
        /// <summary>
        /// Sets each of the three collections to an empty HashSet, so a new instance can be
        /// enumerated or added to without a null check.
        /// </summary>
        public t_ADObjectsDto()
        {
            t_ADObjectMaps = new HashSet<SessionLimit.Model.Models.t_ADObjectMaps>();
            t_PolicyComputerMaps = new HashSet<SessionLimit.Model.Models.t_PolicyComputerMaps>();
            t_PolicyUserMaps = new HashSet<SessionLimit.Model.Models.t_PolicyUserMaps>();
        }

        [Required]
        public long ADObjectTypeScopeId { get; set; }

        [StringLength(255)]
        [Required]
        public string Name { get; set; }

        [RequiredGuidAttribute]
        public Guid ObjectGUID { get; set; }
        public virtual t_ScopesDto ADObjectTypeScope { get; set; }
        public virtual t_DomainsDto Domain { get; set; }

        public ICollection<SessionLimit.Model.Models.t_ADObjectMaps> t_ADObjectMaps { get; set; }
        public ICollection<SessionLimit.Model.Models.t_PolicyComputerMaps> t_PolicyComputerMaps { get; set; }
        public ICollection<SessionLimit.Model.Models.t_PolicyUserMaps> t_PolicyUserMaps { get; set; }
    }
}
