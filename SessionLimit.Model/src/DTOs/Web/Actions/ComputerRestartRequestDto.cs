/*
 * Request body naming the computers to restart, with the caller's current password.
 */
namespace SessionLimit.Model.DTOs.Web.Actions;

public class ComputerRestartRequestDto
{
    public List<long> ComputerIdList { get; set; }
    public string? CurrentUserPassword { get; set; }
}
