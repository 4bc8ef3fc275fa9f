/*
 * Carries a report's scope, id, order, name and raw bytes, without the DtoBase columns.
 */
using System;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_ReportDto
{
    public int? ScopeId { get; set; }
    public Guid? ReportGuid { get; set; }
    public int? OrderNum { get; set; }
    public string ReportName { get; set; }
    public byte[] ReportByte { get; set; }
}
