/*
 * Runs ICacheService.SyncUserHeartBeat repeatedly and paces the passes by the HeartbeatInterval in
 * the agent settings, the same way the computer heartbeat sync does. Every pass creates a DI
 * scope, loads the AgentSettings record, deserializes its JSON to read the interval, performs the
 * user sync and writes a log line. The delay comes after all of that, so the first sync happens at
 * startup.
 */
using Microsoft.Extensions.Hosting;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Reflection;

namespace SessionLimit.API.Controllers.BackgroundServices
{
    public class HeartBeatUserSyncService : BackgroundService
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public HeartBeatUserSyncService(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Singleton<LogHelper>.Instance.Write("HeartBeat User Sync service started.", 8160, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
            while (!stoppingToken.IsCancellationRequested)
            {
                // The interval is reset to 60 seconds on every pass. If the settings record later
                // disappears or fails to deserialize, the wait returns to 60 instead of keeping
                // the last value.
                var interval = 60;
                using (var scope = _serviceScopeFactory.CreateScope())
                {
                    var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();

                    var successResponse = await settingsService.GetSettingsByGuid(SettingsType.AgentSettings);
                    if (successResponse?.Data is not null)
                    {
                        // Data is cast directly to t_SettingsDto, so an object of any other type
                        // there throws InvalidCastException out of the loop.
                        var agentSetting = (t_SettingsDto)successResponse.Data;
                        var jsonAgentSettingsDeserialized = Singleton<JsonHelper>.Instance.DeserializeObject<AgentSettingResponseDto>(agentSetting.JSON);
                        interval = jsonAgentSettingsDeserialized?.HeartbeatInterval ?? interval;
                    }

                    var cacheService = scope.ServiceProvider.GetRequiredService<ICacheService>();
                    await cacheService.SyncUserHeartBeat();
                    Singleton<LogHelper>.Instance.Write("HeartBeat User Sync pass done.", 8160, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                }

                await Task.Delay(TimeSpan.FromSeconds(interval), stoppingToken);
            }
            Singleton<LogHelper>.Instance.Write("HeartBeat User Sync service is stopping.", 8161, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
        }
    }
}
