/*
 * Gives interactive and remote limits as short values, plus the list of allowed computers as DTOs.
 */
using SessionLimit.Model.DTOs.Entity;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class PolicyDetailDto
    {
        public short InteractiveLimit { get; set; }
        public short RemoteLimit { get; set; }
        public List<t_ComputersDto> AllowedComputerList { get; set; }

    }
}
