namespace SessionLimit.Model.Enums;

/// <summary>
/// Kinds of IP rule, the 12000 scope block (ParentScopeEnum.IPType), stored as
/// t_IPPolicies.IPTypeScopeId. A rule of neither kind is matched as start address plus subnet.
/// </summary>
public enum IPTypeScopeEnum : long
{
    SpecifiedIP = 12001,
    IPRange = 12002
}
