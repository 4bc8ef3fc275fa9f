/*
 * Stores a named settings entry whose content is a required JSON string, keyed by a row GUID.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System;
using System.ComponentModel.DataAnnotations;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_SettingsDto : DtoBase
{
    [RequiredGuid]
    public Guid RowGUID { get; set; }
    [StringLength(50)]
    [Required]
    public string SettingsName { get; set; }
    [Required]
    public string JSON { get; set; }
}
