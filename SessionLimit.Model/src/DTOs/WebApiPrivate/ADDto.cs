/*
 * General directory object record, used for both the group and OU lists. It holds the owning
 * domain id, GUID, SID, names, category, type, and creation and change times.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ADDto
    {
        public long DomainId { get; set; }
        public Guid ObjectGUID { get;set;}
        /// <summary>
        /// A nullable numeric type code, while SamAccountType below is kept as text.
        /// </summary>
        public long? ObjectType { get; set; }
        public string Name { get; set; }
        public DateTime? WhenCreated { get; set; }
        public DateTime? WhenChanged { get; set; }
        public string DistinguishedName { get; set; }
        public string ObjectSid { get; set; }
        public string SamAccountName { get; set; }
        public string SamAccountType { get; set; }
        public string ObjectCategory { get; set; }
    }
}
