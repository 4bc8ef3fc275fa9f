namespace SessionLimit.Model.Enums;

/// <summary>
/// The heartbeat check's names for the IP rule kinds: IPv4 is matched exactly against the start
/// address (IPTypeScopeEnum.SpecifiedIP), IPv6 against the start and end (IPTypeScopeEnum.IPRange).
/// </summary>
public enum IPAddressTypeEnum : long
{
    IPv4 = IPTypeScopeEnum.SpecifiedIP,
    IPv6 = IPTypeScopeEnum.IPRange
}
