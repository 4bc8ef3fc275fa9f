/*
 * Runs the user report schedule from a hosted loop. Each pass creates a DI scope, resolves
 * IReportService, awaits UserReportSchedule, logs the pass and then waits. The first pass runs at
 * startup, and each later pass starts 60 minutes after the previous one finishes.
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
    public class UserReportSummaryService : BackgroundService
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public UserReportSummaryService(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Singleton<LogHelper>.Instance.Write("User Report Summary service started.", 8175, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Unlike in the heartbeat services, this value is in minutes, because the delay
                // below uses TimeSpan.FromMinutes. That gives roughly one pass per hour.
                var interval = 60;
                using (var scope = _serviceScopeFactory.CreateScope())
                {
                    var reportService = scope.ServiceProvider.GetRequiredService<IReportService>();
                    await reportService.UserReportSchedule();
                    Singleton<LogHelper>.Instance.Write("User Report Summary pass done.", 8175, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                }
                // A cancelled stoppingToken interrupts this wait at once instead of waiting out
                // the hour.
                await Task.Delay(TimeSpan.FromMinutes(interval), stoppingToken);
            }
            Singleton<LogHelper>.Instance.Write("User Report Summary service is stopping.", 8176, false, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
        }
    }
}
