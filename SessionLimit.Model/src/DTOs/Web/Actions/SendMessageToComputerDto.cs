/*
 * Request body pairing the target computer ids with the message text to send them.
 */
namespace SessionLimit.Model.DTOs.Web.Actions;

public class SendMessageToComputerDto
{
    public List<long>? ComputerIdList { get; set; }
    public string? Messsage { get; set; }
}
