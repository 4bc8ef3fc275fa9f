/*
 * A logon session row ties together a user, a computer and a domain, and collects the actions,
 * events and two-factor checks raised during it. The constructor starts the three child
 * collections empty, so they can be filled before the row is saved.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// One Windows logon session of a user on a computer; SessionEnd stays null while it is open.
/// </summary>
public class t_Sessions : EntityBase
{
    public t_Sessions()
    {
        Actions = new HashSet<t_Actions>();
        Events = new HashSet<t_Events>();
        MfaValidations = new HashSet<t_MfaValidations>();
    }

    public Guid SessionGUID { get; set; }

    public DateTime SessionStart { get; set; }

    public DateTime? SessionEnd { get; set; }

    public int SessionTime { get; set; }

    public int? IdleTime { get; set; }

    /// <summary>
    /// ComputerId, UserId and DomainId are all required foreign keys. DomainId is stored on the
    /// session itself rather than being taken from the user or the computer.
    /// </summary>
    [Required] public long ComputerId { get; set; }

    [Required] public long UserId { get; set; }

    [Required] public long DomainId { get; set; }

    public DateTime UserLogonTime { get; set; }

    public int WinSessionId { get; set; }

    public bool IsRemote { get; set; }

    public bool IsOffline { get; set; }

    [StringLength(255)] public string? LogonUniqueId { get; set; }

    [ForeignKey("ComputerId")]
    [InverseProperty("Sessions")]
    public virtual t_Computers Computer { get; set; }

    [ForeignKey("DomainId")]
    [InverseProperty("Sessions")]
    public virtual t_Domains Domain { get; set; }

    [ForeignKey("UserId")]
    [InverseProperty("Sessions")]
    public virtual t_Users User { get; set; }

    /// <summary>
    /// Commands queued for this session, typed by ActionTypeScope.
    /// </summary>
    [InverseProperty("Session")]
    public virtual ICollection<t_Actions> Actions { get; set; }

    [InverseProperty("Session")]
    public virtual ICollection<t_Events> Events { get; set; }

    /// <summary>
    /// Agent two-factor checks made for this session. Portal checks (t_PortalMfaValidations) have
    /// no session link.
    /// </summary>
    [InverseProperty("Session")]
    public virtual ICollection<t_MfaValidations> MfaValidations { get; set; }
}
