namespace SessionLimit.Web.Common.Enums
{
    /// <summary>
    /// Access-denied activity scopes (the 400 parent scope): the reports pass 4001 for multi-logon
    /// and 4005 for computer restriction.
    /// </summary>
    public enum ActivityTypeScopeEnum : long
    {
        MulitLogon = 4001,

        MFALogon = 4002,

        IpRestriction = 4006,

        ComputerRestriction = 4005
    }
}
