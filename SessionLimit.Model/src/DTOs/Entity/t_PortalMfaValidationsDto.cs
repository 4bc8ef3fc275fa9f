/*
 * Tracks one portal MFA check for a user: the one-time code and its expiry, whether an SMS was
 * sent, a status scope, a reference code and the number of attempts so far.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_PortalMfaValidationsDto: DtoBase
{
    public long UserId { get; set; }
    public long? OptionScopeId { get; set; }
    [MaxLength(50)]
    public string OTPCode { get; set; }
    public DateTime OTPExpireDate { get; set; }
    public bool IsSmsSent { get; set; }
    public long StatuScopeId { get; set; }
    [MaxLength(10)]
    public string ReferenceCode { get; set; }
    public short? AttemptCount { get; set; }
}
