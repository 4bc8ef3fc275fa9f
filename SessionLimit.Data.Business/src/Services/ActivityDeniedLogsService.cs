/*
 * Holds the activity-denied-logs repository it receives through its constructor in a read-only
 * field; no member here reads that field, and the class keeps no other state and declares no
 * methods.
 */
#region Using Directives

using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;

#endregion

namespace SessionLimit.Data.Business.Services
{
    public class ActivityDeniedLogsService : IActivityDeniedLogsService
    {
        /// <summary>
        /// Assigned once in the constructor and never changed afterwards.
        /// </summary>
        private readonly IActivityDeniedLogsRepository _activityDeniedLogsRepository;

        #region Constructor
        public ActivityDeniedLogsService(IActivityDeniedLogsRepository activityDeniedLogsRepository)
        {
            _activityDeniedLogsRepository = activityDeniedLogsRepository;
        }
        #endregion
    }
}
