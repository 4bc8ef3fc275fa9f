namespace SessionLimit.Model.Constants;

/// <summary>
/// Event ids for LogHelper.Write from the domain service, in its 805x block (the numbers beside
/// those the service already writes: 8051-8054, 8056, 8057).
/// </summary>
public static class SysEventLogChildConstant
{
    public const int DomainService_DeleteDomainByGuid = 8050;
    public const int WebApiAgentService = 8055;
    public const int WebApiDomainService = 8058;
    public const int WebApiADJobService = 8059;
}
