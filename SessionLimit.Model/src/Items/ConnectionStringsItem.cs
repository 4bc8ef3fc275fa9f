namespace SessionLimit.Model.Items;

/// <summary>
/// The ConnectionStrings configuration section. DbConnectionString is stored encrypted with the
/// product key.
/// </summary>
public class ConnectionStringsItem
{
    public string DbConnectionString { get; set; }
}
