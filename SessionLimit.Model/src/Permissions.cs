namespace SessionLimit.Model;

/// <summary>
/// Role GUIDs checked by SLAuthorize (compared in lower case with the role claims). The user grid
/// takes USER_EDIT, USER_TYPE_EDIT or POLICIES_EDIT, the same three roles the limitation grid lists
/// by GUID (FCCFAA53…, 2BBCF4E0…, 9D8F8215…).
/// </summary>
public static class Permissions
{
    public const string USER_EDIT = "FCCFAA53-AA6C-4174-9013-0B4617953246";

    public const string USER_TYPE_EDIT = "2BBCF4E0-DDCE-4509-B1C2-F0143E4A0628";

    public const string POLICIES_EDIT = "9D8F8215-6792-4326-B478-ADAE0625D786";
}
