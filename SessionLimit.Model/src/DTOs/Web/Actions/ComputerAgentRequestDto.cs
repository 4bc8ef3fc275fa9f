/*
 * Request body for an agent action, giving the target computer ids and the caller's current
 * password.
 */
namespace SessionLimit.Model.DTOs.Web.Actions;

public class ComputerAgentRequestDto
{
    public List<long>? ComputerIdList { get; set; }
    public string? CurrentUserPassword { get; set; }
}
