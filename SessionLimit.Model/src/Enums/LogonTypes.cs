namespace SessionLimit.Model.Enums;

/// <summary>
/// LogonTypes sınıfı, Windows oturum açma tiplerini ifade eden nesnelerdir
/// </summary>
public enum LogonTypes: uint
{
    /// <summary>
    /// Backed by uint; 1 and 6 are not defined here.
    /// </summary>
    Interactive = 2,
    Network = 3,
    Batch = 4,
    Service = 5,
    Unlock = 7,
    NetworkCleartext = 8,
    NewCredentials = 9,
}
