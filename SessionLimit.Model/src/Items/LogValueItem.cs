namespace SessionLimit.Model.Items;

/// <summary>
/// Logging options bound from configuration; VerboseLog turns on the detailed request logs.
/// </summary>
public class LogValueItem
{
    public bool VerboseLog { get; set; }
}
