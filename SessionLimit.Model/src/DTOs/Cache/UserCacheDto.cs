/*
 * Keeps a user's id, agent flag, type scope and last-change audit values for caching.
 */
using System;

namespace SessionLimit.Model.DTOs.Cache;

public class UserCacheDto
{
    public long Id { get; set; }
    public bool? IsAgentUser { get; set; }
    public long UserTypeScopeId { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public Guid? ModifiedBy { get; set; }
}
