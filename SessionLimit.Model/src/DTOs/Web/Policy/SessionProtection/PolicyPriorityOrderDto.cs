/*
 * Pairs a policy id with its priority position, held as a short.
 */
namespace SessionLimit.Model.DTOs.Web.Policy.SessionProtection
{
    public class PolicyPriorityOrderDto
    {
        public long PolicyId { get; set; }
        public short PriorityOrder { get; set; }
    }
}
