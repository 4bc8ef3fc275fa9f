namespace SessionLimit.Model.Enums;

/// <summary>
/// SyslogLevelEnum sınıfı, Syslog ile iletişime geçtiğimizde hangi seviyede log bilgisini aktardığımızı belirleyen enum sınıfıdır.
/// </summary>
public enum SyslogLevelEnum
{
    /// <summary>
    /// Numeric order runs from most severe (0) to least (7), so a lower value means a higher
    /// severity.
    /// </summary>
    Emergency = 0,
    
    Alert = 1,
    
    Critical = 2,
    
    Error = 3,
    
    Warning = 4,
    
    Notice = 5,
    
    Information = 6,
    
    Debug = 7
}
