/*
 * Stores one release-note text for a released version in one culture; every field is required and
 * length-capped.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_ReleaseNotesDto : DtoBase
{
    [RequiredGuid]
    public Guid RowGuid { get; set; }
    /// <summary>
    /// The version and culture strings are capped at 10 characters, and the text at 1024.
    /// </summary>
    [Required]
    [MaxLength(10)]
    public string ReleasedVersion { get; set; }
    [Required]
    [MaxLength(10)]
    public string CultureName { get; set; }
    [Required]
    [MaxLength(1024)]
    public string Description { get; set; }
}
