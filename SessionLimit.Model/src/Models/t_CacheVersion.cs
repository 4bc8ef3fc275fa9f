/*
 * Entity pairing a cache type scope key with an integer version number; no navigation property is
 * declared.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_CacheVersion : EntityBase
{
    public long CacheTypeScopeId { get; set; }
    public int CacheVersion { get; set; }
}
