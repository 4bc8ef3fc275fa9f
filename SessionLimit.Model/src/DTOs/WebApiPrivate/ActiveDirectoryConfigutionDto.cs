/*
 * Identity of a domain's configuration: GUID, SID and NetBIOS name, plus a validity flag.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ActiveDirectoryConfigutionDto
    {
        public Guid ObjectGuid { get; set; }
        public string ObjectSid { get; set; }
        public string NetbiosName { get; set; }
        public bool IsValid { get; set; }
        /// <summary>
        /// IsValid starts false, so a result counts as invalid until code sets it.
        /// </summary>
        public ActiveDirectoryConfigutionDto()
        {
            this.IsValid=false;

        }
    }
}
