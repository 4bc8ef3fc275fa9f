/*
 * Holds a user entity with its AD groups and OUs. The constructor sets all three to non-null
 * values.
 */
using System.Collections.Generic;
using System.Linq;
using SessionLimit.Model.Models;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ADUserGroupAndOUDto
    {
        public ADUserGroupAndOUDto()
        {
            User = new t_Users();
            UserGroups = new List<ADDto>();
            UserOUs = new List<ADDto>();
        }
        public t_Users User { get; set; }
        public List<ADDto> UserGroups { get; set; }
        public List<ADDto> UserOUs { get; set; }
        public List<ADDto> FullList
        {
            get
            {
                // Builds a new list with groups first, then OUs, so 2 groups and 3 OUs give 5
                // items. A null UserOUs gives an empty list, and a null UserGroups gives null.
                return (UserOUs != null)
                    ? UserGroups?.Concat(UserOUs ?? new List<ADDto>()).ToList()
                    : new List<ADDto>();
            }
        }
    }
}
