namespace SessionLimit.Model.Items;

/// <summary>
/// Account used to log in to the online licence service.
/// </summary>
public class OnlineLicenseItem
{
    public string Email { get; set; }

    public string Password { get; set; }
}
