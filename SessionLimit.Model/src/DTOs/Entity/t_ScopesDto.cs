/*
 * Models a lookup value arranged in a tree. Each scope may name a parent through ParentId and
 * holds optional int and string values plus an order. Directory objects, actions, denied logs and
 * events refer to scopes.
 */
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_ScopesDto : DtoBase
{
    public t_ScopesDto()
    {
        InverseParent = new HashSet<t_ScopesDto>();
        t_ADObjects = new HashSet<t_ADObjectsDto>();
        // Two separate action collections keep the status-scope and type-scope links apart.
        t_ActionActionStatusScopes = new HashSet<t_ActionsDto>();
        t_ActionActionTypeScopes = new HashSet<t_ActionsDto>();
        t_ActivityDeniedLogs = new HashSet<t_ActivityDeniedLogsDto>();
        t_Events = new HashSet<t_EventsDto>();
    }
    /// <summary>
    /// Nullable, so a scope may have no parent and sit at the top of the tree.
    /// </summary>
    public long? ParentId { get; set; }
    [StringLength(50)]
    [Required]
    public string ScopeName { get; set; }
    public int? IntValue { get; set; }
    [StringLength(50)]
    public string StringValue { get; set; }
    public int ScopeOrder { get; set; }
    [StringLength(255)]
    public string Description { get; set; }

    public virtual t_ScopesDto ParentDto { get; set; }
    public ICollection<t_ScopesDto> InverseParent { get; set; }
    public ICollection<t_ADObjectsDto> t_ADObjects { get; set; }
    public ICollection<t_ActionsDto> t_ActionActionStatusScopes { get; set; }
    public ICollection<t_ActionsDto> t_ActionActionTypeScopes { get; set; }
    public ICollection<t_ActivityDeniedLogsDto> t_ActivityDeniedLogs { get; set; }
    public ICollection<t_EventsDto> t_Events { get; set; }
}
