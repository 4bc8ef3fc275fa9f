/*
 * Supplies the key, soft-delete flag and audit columns shared by the entity DTOs that derive from
 * it.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Base;
public class DtoBase
{

  [Key]
  public long Id { get; set; }
  /// <summary>
  /// Range limits the deleted flag to 0 or 1.
  /// </summary>
  [Required]
  [Range(0, 1)]
  public int IsDeleted { get; set; }
  public DateTime CreatedAt { get; set; }
  public Guid CreatedBy { get; set; }
  public DateTime? ModifiedAt { get; set; }
  public Guid? ModifiedBy { get; set; }
}
