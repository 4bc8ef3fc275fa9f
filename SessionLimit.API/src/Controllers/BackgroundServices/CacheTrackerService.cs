/*
 * Runs a hosted loop that, after each wait, asks a freshly scoped ICacheVersionService to check
 * the cache version of five cache types in a fixed order: domains, settings, MFA policy user maps,
 * license and policy user maps. The wait length comes from CacheTrackerConfig.IntervalInSecond
 * through an options monitor, so configuration edits are read on the next pass without a restart.
 * The wait is clamped to 10–3600 seconds. A new scope on every pass gives the scoped services
 * fresh instances each time.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Server;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Reflection;

namespace SessionLimit.API.Controllers.BackgroundServices
{
    public class CacheTrackerService : BackgroundService
    {
        private readonly IOptionsMonitor<CacheTrackerConfig> _configMonitor;
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public CacheTrackerService(
            IOptionsMonitor<CacheTrackerConfig> configMonitor,
            IServiceScopeFactory serviceScopeFactory)
        {
            _configMonitor = configMonitor;
            _serviceScopeFactory = serviceScopeFactory;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Singleton<LogHelper>.Instance.Write("Cache Tracker service started.", 8160, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Clamp example: a configured 5 becomes 10, 7200 becomes 3600, and 30 stays 30.
                var interval = _configMonitor.CurrentValue.IntervalInSecond;
                if (interval < 10) // Non-overrideable Minimum 10 seconds
                {
                    interval = 10;
                }
                else if (interval > 3600) // Maximum interval 1 hour
                {
                    interval = 3600;
                }

                var elapsedSeconds = 0;
                while (elapsedSeconds < interval && !stoppingToken.IsCancellationRequested)
                {
                    // Each delay already spans the whole interval, so after one pass
                    // elapsedSeconds equals interval and the inner loop ends. A cancellation
                    // during the delay ends it with an OperationCanceledException rather than
                    // through the loop condition.
                    await Task.Delay(TimeSpan.FromSeconds(interval), stoppingToken);
                    elapsedSeconds += interval;

                    var newInterval = _configMonitor.CurrentValue.IntervalInSecond;
                    // If the setting changed during the wait, the break still leads straight into
                    // the cache checks below. The outer loop then reads and clamps the setting
                    // again for the next wait.
                    if (newInterval != interval)
                    {
                        if (newInterval < 10)
                        {
                            newInterval = 10;
                        }
                        else if (newInterval > 3600)
                        {
                            newInterval = 3600;
                        }

                        interval = newInterval;
                        break; // Restart the loop to apply the new interval immediately
                    }
                }

                if (!stoppingToken.IsCancellationRequested)
                {
                    using var scope = _serviceScopeFactory.CreateScope();
                    var cacheVersionService = scope.ServiceProvider.GetRequiredService<ICacheVersionService>();
                    await cacheVersionService.CheckCacheVersionAsync(CacheTypeEnum.Domains);
                    await cacheVersionService.CheckCacheVersionAsync(CacheTypeEnum.Settings);
                    await cacheVersionService.CheckCacheVersionAsync(CacheTypeEnum.MFAPolicyUserMaps);
                    await cacheVersionService.CheckCacheVersionAsync(CacheTypeEnum.License);
                    await cacheVersionService.CheckCacheVersionAsync(CacheTypeEnum.PolicyUserMaps);
                }
            }

            Singleton<LogHelper>.Instance.Write("Cache Tracker service is stopping.", 8161, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
        }
    }
}
