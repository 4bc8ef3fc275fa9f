/*
 * Exposes HTTP endpoints that read, save and test the product's stored settings. Most save actions
 * serialize the posted DTO to JSON and wrap it in a t_SettingsDto, keyed by a fixed SettingsType
 * RowGUID and a matching name. That wrapper goes to ISettingsService.AddOrUpdateSettingsAsync.
 * Syslog, SMS provider, SMS text, test mail and test SMS requests instead go to dedicated methods
 * on ISettingsService or ISmsProvidersService. Every action except SyslogTest sends back the
 * service result with 400 when IsOk is false and 200 otherwise. The controller keeps no state
 * beyond the two injected services.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.API.Attributes;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using Microsoft.AspNetCore.Authorization;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SMS.Provider.Item;

namespace SessionLimit.API.Controllers.Web
{
    /// <summary>
    /// The [controller] token resolves to "Settings", so each action is reached as
    /// api/seslim/web/Settings/&lt;action name&gt;.
    /// </summary>
    [Route("api/seslim/web/[controller]")]
    [ApiController]
    public class SettingsController : Base.ApiControllerBase
    {
        /// <summary>
        /// Handles every settings read and write except the SMS provider configuration.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Used only by AddOrUpdateSMSSettings and GetSmsSettings; all other actions go through
        /// _settingsService.
        /// </summary>
        private readonly ISmsProvidersService _smsProvidersService;
        /// <summary>
        /// The configuration is passed on to the base controller, and the two services are kept for
        /// the actions below.
        /// </summary>
        public SettingsController(IConfiguration configuration, ISettingsService settingsService, ISmsProvidersService smsProvidersService)
            : base(configuration)
        {
            _settingsService = settingsService;
            _smsProvidersService = smsProvidersService;
        }

        /// <summary>
        /// This is the only action marked AllowAnonymous; every other action carries the same
        /// SLAuthorize permission list.
        /// </summary>
        [HttpGet("GetSettingsByGuid")]
        [AllowAnonymous]
        public async Task<IActionResult> GetSettingsByGuid(Guid settingsGuid)
        {
            var result = await _settingsService.GetSettingsByGuid(settingsGuid);
            if (!result.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdateAgentSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateAgentSettings(AgentSettingsDto agentSettingDto)
        {
            // The RowGUID is a fixed SettingsType value, so every call to this action writes under
            // the same settings key, whatever the posted content.
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.AgentSettings,
                SettingsName = "AgentSettings",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(agentSettingDto)
            };
            var result = await _settingsService.AddOrUpdateSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdateServerSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateServerSettings(ServerSettingsDto serverSettingsDto)
        {
            // Follows the same wrap-and-save pattern as the agent settings, under the
            // ServerSettings key.
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.ServerSettings,
                SettingsName = "ServerSettings",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(serverSettingsDto)
            };
            var result = await _settingsService.AddOrUpdateSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdateEventGrooming")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateEventGrooming(GroomingSettingsDto eventGroomingSettingsDto)
        {
            // The posted grooming values travel as JSON text inside the wrapper and are not
            // validated here.
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.EventGrooming,
                SettingsName = "EventGrooming",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(eventGroomingSettingsDto)
            };
            var result = await _settingsService.AddOrUpdateSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdateSessionGrooming")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateSessionGrooming(GroomingSettingsDto eventGroomingSettingsDto)
        {
            // Takes the same GroomingSettingsDto type as AddOrUpdateEventGrooming and differs only
            // in RowGUID and name, so event and session grooming share one JSON shape under two
            // keys.
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.SessionGrooming,
                SettingsName = "SessionGrooming",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(eventGroomingSettingsDto)
            };
            var result = await _settingsService.AddOrUpdateSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdateNotificationSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateNotificationSettings(NotificationSettingsDto notificationSettingsDto)
        {
            #region
            // The incoming password goes through ToDecrypt and then ToEncrypt with the same
            // ApplicationStatics.ProcudctGUIDStr key, and the result of that round trip is what
            // gets serialized. The value therefore has to be a form ToDecrypt accepts with this
            // key.
            notificationSettingsDto.UserPassword = notificationSettingsDto.UserPassword.ToDecrypt(ApplicationStatics.ProcudctGUIDStr)
                                          .ToEncrypt(ApplicationStatics.ProcudctGUIDStr);

            #endregion
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.NotificationSettings,
                SettingsName = "NotificationSettings",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(notificationSettingsDto)
            };
            var result = await _settingsService.AddOrUpdateSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdateSyslogSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateSyslogSettings(SyslogSettingsDto syslogSettingsDto)
        {
            // The syslog DTO goes to the service as is and is not wrapped in a t_SettingsDto here,
            // so any storage format belongs to AddOrUpdateSyslogSettings.
            var result = await _settingsService.AddOrUpdateSyslogSettings(syslogSettingsDto);
            if (!result.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdateGeneralNotificationSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateGeneralNotificationSettings(List<GeneralNotificationSettingsDto> generalNotificationSettingsDto)
        {
            // The whole list is serialized as one JSON value in a single settings row, so a caller
            // sends the full set of entries in one request.
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.GeneralNotificationSettings,
                SettingsName = "GeneralNotificationSettings",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(generalNotificationSettingsDto)
            };
            var result = await _settingsService.AddOrUpdateSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdateTeamsSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateTeamsSettings(TeamsSettingsDto teamsSettingsDto)
        {
            // Saved like the other single-DTO settings, under the TeamsSettings key.
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.TeamsSettings,
                SettingsName = "TeamsSettings",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(teamsSettingsDto)
            };
            var result = await _settingsService.AddOrUpdateSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }

        [HttpPost("AddOrUpdateSMSSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateSMSSettings(SmsProviderItem smsProviderItem)
        {
            // SMS provider settings go to the separate provider service, and GetSmsSettings reads
            // them back through the same service.
            var result = await _smsProvidersService.AddOrUpdateSettingsAsync(smsProviderItem);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("DeleteSyslogSetting")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> DeleteSyslogSetting(Guid syslogSetting)
        {
            var result = await _settingsService.DeleteSyslogSetting(syslogSetting);
            if (!result.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpGet("GetSMSSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> GetSmsSettings()
        {
            // Reads back what AddOrUpdateSMSSettings saved through the provider service.
            var result = await _smsProvidersService.GetSmsSettings();
            if (!result.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdatePortal2FASettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdatePortal2FASettings(Portal2FASettingsDto portal2FASettingsDto)
        {
            // Saved like the other single-DTO settings, under the Portal2FASettings key.
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.Portal2FASettings,
                SettingsName = "Portal2FASettings",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(portal2FASettingsDto)
            };
            var result = await _settingsService.AddOrUpdateSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("AddOrUpdateSmsTextSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateSmsTextSettings(SmsTextSettingsDto smsTextSettingsDto)
        {
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.SmsTextSettings,
                SettingsName = "SmsTextSettings",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(smsTextSettingsDto)
            };
            // The wrapper is built the same way as the others, but it goes to
            // AddOrUpdateSmsTextSettingsAsync and not to the generic save method.
            var result = await _settingsService.AddOrUpdateSmsTextSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }

        [HttpPost("SendTestMail")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<ActionResult> SendTestMail(TestMailDto testMail)
        {
            // The result of the mail attempt comes back in the body, and a failed attempt becomes
            // a 400 like any other failed result.
            var result = await _settingsService.SendTestMail(testMail);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }

        [HttpPost("SendTestSMS")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<ActionResult> SendTestSMS(SLSmsProviderItem sLSmsProviderItem, string PhoneNumber)
        {
            // On an ApiController the complex SLSmsProviderItem binds from the request body and
            // the string PhoneNumber from the query string, so a client must send them in those
            // places.
            var result = await _settingsService.SendTestSMS(sLSmsProviderItem, PhoneNumber);
            if (!result.IsOk)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }

        [HttpGet("GetLogSettingsScopes")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<ActionResult> GetLogSettingsScopes()
        {
            // Supplies the scope list whose ids appear as the first part of the "scope-type"
            // strings taken by AddOrUpdateSyslogMessageSettings.
            var result = await _settingsService.GetLogSettingsScopes();
            if (!result.IsOk)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }

        [HttpPost("AddOrUpdateSyslogMessageSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> AddOrUpdateSyslogMessageSettings(List<string> syslogMessageTypeIdList)
        {
            // Each incoming string is expected in "scopeId-messageTypeId" form.
            List<SyslogMessageSettingsDto> syslMsgSettingsDto = new();
            foreach (var stringId in syslogMessageTypeIdList)
            {
                // Splitting "12-3" gives ScopeId 12 and SyslogMessageTypeId 3, and any segments
                // after the second are ignored. A string with no dash throws
                // IndexOutOfRangeException on id[1], and a part that is not a number throws
                // FormatException from Convert. A type id above 32767 throws OverflowException
                // from ToInt16. Any of these ends the request before anything is saved.
                string[] id = stringId.Split("-");
                syslMsgSettingsDto.Add(new SyslogMessageSettingsDto()
                {
                    ScopeId = Convert.ToInt64(id[0]),
                    SyslogMessageTypeId = Convert.ToInt16(id[1])
                });
            }           
            // The parsed pairs are stored as one JSON array under the SyslogMessageSettings key.
            // An empty input list still reaches the service.
            t_SettingsDto st = new()
            {
                RowGUID = SettingsType.SyslogMessageSettings,
                SettingsName = "SyslogMessageSettings",
                JSON = Singleton<JsonHelper>.Instance.SerializeObject(syslMsgSettingsDto)
            };
            var result = await _settingsService.AddOrUpdateSettingsAsync(st);
            if (!result!.IsOk)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }

        [HttpGet("GetSyslogMessageSettings")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> GetSyslogMessageSettings()
        {
            // Returns the stored syslog message pairs for display. Their shape comes from the JSON
            // written by AddOrUpdateSyslogMessageSettings.
            var result = await _settingsService.GetSyslogMessageSettings();
            if (!result.IsOk)
            {
                return BadRequest(result);
            }
            return Ok(result);
        }

        [HttpGet("SyslogTest")]
        [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246" })]
        public async Task<IActionResult> SyslogTest()
        {
            // The result is returned with 200 whether or not IsOk is set, so a caller has to read
            // the body to learn whether the syslog test worked.
            var result = await _settingsService.SyslogTest();
            return Ok(result);
        }
    }
}
