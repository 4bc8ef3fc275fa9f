/*
 * Action filter that, when switched on for a controller method, reads the stored license settings,
 * validates the selected offline or online license through LicenseHelper, and replaces the
 * action's result with a 401 carrying the failure message if validation fails.
 * OnActionExecutionAsync calls the private CheckLicense, which resolves ISettingsService and
 * IMapper from ServiceHelper and blocks on their asynchronous calls. When the check passes or is
 * disabled, the base filter pipeline runs the action as normal.
 */
using Telrilix.License.Generics;
using Telrilix.License.Helpers;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using SessionLimit.API.Attributes;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.Items;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using Telrilix.License.Items;
using Telrilix.License.Enumerations;

namespace SessionLimit.API.Attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class CheckLicenseAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Set from the constructor argument; when false the filter skips the license lookup
        /// entirely and the action always runs.
        /// </summary>
        public bool isCheck { get; set; }

        private readonly IMapper _mapper;
        public CheckLicenseAttribute(bool isCheck)
        {
            this.isCheck = isCheck;
        }

        public override Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            if (isCheck)
            {
                (bool IsOk, string Message) checkLicense = CheckLicense();

                if (!checkLicense.IsOk)
                {
                    ResultItem resultItem = new ResultItem();
                    resultItem.IsOk = false;
                    resultItem.Message = checkLicense.Message;
                    context.Result = new UnauthorizedObjectResult(resultItem);
                    // The base implementation runs the action only while context.Result is null,
                    // so the 401 assigned above short-circuits the action.
                    return base.OnActionExecutionAsync(context, next);
                }
            }

            return base.OnActionExecutionAsync(context, next);
        }
        /// <summary>
        /// Returns the license verdict and its message; when no settings record exists, or the
        /// selected type matches neither 15002L nor 15001L, control falls through to a
        /// LicenseNotFound failure.
        /// </summary>
        private (bool, string) CheckLicense()
        {
            var settings = ServiceHelper.GetService<ISettingsService>();
            // Blocks on the async settings lookup through .Result; the returned settings row's
            // JSON column holds the serialized LicenseSettingsDto.
            var result = settings.GetSettingsByGuid(SettingsType.LicenseSettings).Result;
            if (result != null && result.Data != null)
            {
                LicenseSettingsDto licenseSettingsDto = JsonHelper.Instance.DeserializeObject<LicenseSettingsDto>(((SessionLimit.Model.DTOs.Entity.t_SettingsDto)result.Data).JSON);
                if (licenseSettingsDto.SelectedLicenseType == 15002L)
                {
                    var offlineLicense = licenseSettingsDto.OfflineLicense;
                    // Uses the _mapper field when it is set, otherwise resolves IMapper from
                    // ServiceHelper to map the stored offline license into the helper's item type.
                    OfflineLicenseInfoItem offlineLicenseInfoItem = (_mapper ?? ServiceHelper.GetService<IMapper>()).Map<OfflineLicenseInfoItem>(offlineLicense);
                    var checkOfflineLicense = LicenseHelper.Instance.CheckOfflineLicense(ApplicationStatics.ProcudctGUIDStr, offlineLicenseInfoItem).GetAwaiter().GetResult();
                    return checkOfflineLicense;
                }
                else if (licenseSettingsDto.SelectedLicenseType == 15001L)
                {
                    var onlineLicense = licenseSettingsDto.OnlineLicense;
                    // Customer email and password are decrypted with ProcudctGUIDStr as the key,
                    // while the anonymous login pair uses ProcudctGUID.ToString().
                    OnlineLicenseInfoItem onlineLicenseInfoItem = new()
                    {
                        ProductGuid = onlineLicense.ProductGuid,
                        ProductName = onlineLicense.ProductName,
                        ProductVersion = onlineLicense.ProductVersion,
                        CustomerEmail = onlineLicense.CustomerEmail.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                        CustomerPassword = onlineLicense.CustomerPassword.ToDecrypt(ApplicationStatics.ProcudctGUIDStr),
                        LoginAnonymousEmail = onlineLicense.LoginAnonymousEmail.ToDecrypt(ApplicationStatics.ProcudctGUID.ToString()),
                        LoginAnonymousPassword = onlineLicense.LoginAnonymousPassword.ToDecrypt(ApplicationStatics.ProcudctGUID.ToString()),
                        MachineID = onlineLicense.MachineID
                    };

                    var checkOnlineLicense = LicenseHelper.Instance.CheckOnlineLicense(ApplicationStatics.ProcudctGUIDStr, onlineLicenseInfoItem).Result;
                    if (!checkOnlineLicense.IsOk)
                    {
                        // Only failure messages pass through MessageConstants.CheckLanguage; a
                        // successful online result is returned unchanged.
                        return (false, MessageConstants.CheckLanguage(checkOnlineLicense.Message));
                    }
                    return checkOnlineLicense;
                }
            }
            return (false, MessageConstants.LicenseNotFound);
        }
    }
}
