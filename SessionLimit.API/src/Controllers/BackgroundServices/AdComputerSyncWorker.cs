/*
 * Runs a repeating background loop that syncs computers from the directory through
 * IComputersService. Each pass opens its own DI scope, reads the agent settings record to choose
 * how many seconds to wait, runs the sync and logs. It then disposes the scope before waiting. The
 * wait defaults to 60 seconds and is replaced by the settings' AdItemsSync value when that record
 * can be read.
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
    public class AdComputerSyncWorker : BackgroundService
    {
        /// <summary>
        /// Opens a fresh scope per pass, so the scoped settings and computers services are created
        /// and disposed within that pass.
        /// </summary>
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public AdComputerSyncWorker(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
        }

        protected async override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Singleton<LogHelper>.Instance.Write("Ad Computer Sync Worker started.", 8160, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Reset on every pass, so a pass with no readable settings waits 60 seconds rather
                // than keeping a value read on an earlier pass.
                var interval = 60;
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
                        
                        // Example: an AdItemsSync of 300 gives a 300-second wait, while a null
                        // deserialize result keeps 60.
                        interval = settings?.AdItemsSync ?? interval;
                    }

                    var _computersService = scope.ServiceProvider.GetRequiredService<IComputersService>();

                    await _computersService.ComputerAdSync();
                    Singleton<LogHelper>.Instance.Write("Ad Computer Sync Worker pass done.", 8160, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
                }

                await Task.Delay(TimeSpan.FromSeconds(interval), stoppingToken);
            }

            Singleton<LogHelper>.Instance.Write("Ad Computer Sync Worker is stopping.", 8161, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name, true);
        }
    }
}
