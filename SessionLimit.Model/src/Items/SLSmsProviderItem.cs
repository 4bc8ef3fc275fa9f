using SessionLimit.Model.Enums;

namespace SessionLimit.Model.Items;

/// <summary>
/// An SMS provider kind with its settings, as kept in t_SmsProviders.JSON.
/// </summary>
public class SLSmsProviderItem
{
    public SLSmsProviderEnum smsProviderEnum { get; set; }

    public SLSmsSettingsItem smsProvider { get; set; }
}
