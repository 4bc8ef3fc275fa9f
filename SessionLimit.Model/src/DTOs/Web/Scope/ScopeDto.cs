/*
 * A scope node with an id, a name and an optional parent id.
 */
namespace SessionLimit.Model.DTOs.Web.Scope
{
    public class ScopeDto
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long? ParentId { get; set; }
    }
}
