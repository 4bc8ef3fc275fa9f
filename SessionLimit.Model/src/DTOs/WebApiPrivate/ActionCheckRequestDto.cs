
/*
 * Groups a list of user entries with the unique id of the computer they belong to.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ActionCheckRequestDto
    {
        /// <summary>
        /// The list starts empty rather than null, so entries can be added at once.
        /// </summary>
        public ActionCheckRequestDto()
        {
            UserItemList = new List<UserAgentDto>();
        }
        public List<UserAgentDto> UserItemList { get; set; }
        public string ComputerUId { get; set; }
    }
}
