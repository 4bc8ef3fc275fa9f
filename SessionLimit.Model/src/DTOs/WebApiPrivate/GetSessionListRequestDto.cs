/*
 * Carries session entities and a policy, with remote and IsCPUsed flags, an optional current
 * session start and a logon unique id.
 */
using SessionLimit.Model.Enums;
using SessionLimit.Model.Models;
using System;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class GetSessionListRequestDto
    {
        public List<t_Sessions> SessionList { get; set; }
        public t_Policies Policy { get; set; }
        public bool IsRemote { get; set; }
        public bool IsCPUsed { get; set; }
        public DateTime? CurrentSessionStart { get; set; }
        public string LogonUniqueId { get; set; }
    }
}
