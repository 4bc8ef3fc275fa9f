/*
 * Runs a repeating background loop that syncs users from the directory through IUsersService, in
 * the same shape as the computer sync worker. Each pass creates a DI scope, reads the agent
 * settings to set the wait, runs UserAdSync and logs. It leaves the scope before sleeping. The
 * wait defaults to 3600 seconds, and the settings' AdItemsSync value overrides it.
 */
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Reflection;

namespace SessionLimit.API.Controllers.BackgroundServices
{
    public class AdUserSyncWorker : BackgroundService
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public AdUserSyncWorker(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
        }

        protected async override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Singleton<LogHelper>.Instance.Write("Ad User Sync Worker started.", 8163, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);

            while (!stoppingToken.IsCancellationRequested)
            {
                // One hour by default, reset every pass. Both workers read the same AdItemsSync
                // field, so a configured value gives them the same interval and only their
                // defaults differ.
                var interval = 3600;

                using (var scope = _serviceScopeFactory.CreateScope())
                {
                    var _settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();

                    var _settingsSearchResult = await _settingsService.GetSettingsByGuid(SettingsType.AgentSettings);

                    // A missing result, missing Data or JSON that deserializes to null keeps the
                    // default interval.
                    if (_settingsSearchResult?.Data is not null)
                    {
                        var data = (t_SettingsDto)_settingsSearchResult.Data;

                        var settings = Singleton<JsonHelper>.Instance.DeserializeObject<AgentSettingResponseDto>(data.JSON);

                        interval = settings?.AdItemsSync ?? interval;
                    }

                    var _usersService = scope.ServiceProvider.GetRequiredService<IUsersService>();

                    // An exception from the sync is not caught here, so it leaves ExecuteAsync and
                    // ends the loop.
                    await _usersService.UserAdSync();
                    Singleton<LogHelper>.Instance.Write("Ad User Sync Worker pass done.", 8163, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                }

                // Passing the token lets cancellation cut the wait short.
                await Task.Delay(TimeSpan.FromSeconds(interval), stoppingToken);
            }

            Singleton<LogHelper>.Instance.Write("Ad User Sync Worker is stopping.", 8164, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
        }
    }
}
