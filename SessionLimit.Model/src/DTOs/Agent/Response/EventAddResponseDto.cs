/*
 * Answers an event submission with a logon verdict that starts as denied until set to true.
 */
namespace SessionLimit.Model.DTOs.Agent.Response;

public class EventAddResponseDto
{
    public EventAddResponseDto() 
    {
        IsLogonAllowed = false;
    }

    public bool IsLogonAllowed { get; set; }
}
