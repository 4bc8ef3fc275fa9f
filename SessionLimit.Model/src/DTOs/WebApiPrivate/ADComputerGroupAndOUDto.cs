/*
 * Pairs a computer entity with the directory groups and OUs it belongs to.
 */
using SessionLimit.Model.Models;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ADComputerGroupAndOUDto
    {
        /// <summary>
        /// Builds a new list on each read, with groups first and then OUs; both lists must be set
        /// first, since Concat throws on null.
        /// </summary>
        public List<ADDto> FullList { get { return (this.ComputerGroups).Concat(this.ComputerOUs).ToList<ADDto>(); } }
        public t_Computers Computer { get; set; }
        public List<ADDto> ComputerGroups { get; set; }
        public List<ADDto> ComputerOUs { get; set; }

    }
}
