namespace SessionLimit.Model.Items;

/// <summary>
/// A text/value pair for a selection list.
/// </summary>
public class ListItem
{
    public string Text { get; set; }

    public string Value { get; set; }
}
