using AutoMapper;
using Microsoft.IdentityModel.Tokens;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Generic;
using SessionLimit.Model.DTOs.Native.Session.v1.Desktop;
using SessionLimit.Model.DTOs.Native.Session.v1.MobileV2;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.MultiLanguage;

namespace SessionLimit.Data.Business.Services;

public partial class PolicyUserMapsService : IPolicyUserMapsService
{

}
