using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.Items;
using System.Security;
using System.Security.Claims;
using SessionLimit.Model.DTOs.Web.Events;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;

namespace SessionLimit.Data.Business.Services;

public partial class EventsService : IEventsService
{
}
