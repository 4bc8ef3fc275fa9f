/*
 * Identifies an AD user by account name, SID, object type and GUID, all held as strings.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ADUserRequestDto
    {
        public string SamAccountName { get; set; }
        public string UserSID { get; set; }
        public string ObjectType { get; set; }
        public string ObjectGuid { get; set; }


    }
}
