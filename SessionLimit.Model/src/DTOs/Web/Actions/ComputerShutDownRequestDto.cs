/*
 * Request body naming the computers to shut down, with the caller's current password.
 */
namespace SessionLimit.Model.DTOs.Web.Actions;

public class ComputerShutDownRequestDto
{
    public List<long>? ComputerIdList { get; set; }
    public string? CurrentUserPassword { get; set; }
}
