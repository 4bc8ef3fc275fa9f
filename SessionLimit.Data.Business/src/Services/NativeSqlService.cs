/*
 * Runs a database grooming stored procedure with limits taken from the session-grooming settings
 * row. StartGrooming loads that row, deserializes its JSON into grooming settings, and hands
 * DataAge and NumberOfRecordsToBeDeleted to NativeSqlHelper along with the requested grooming type
 * and the configured connection string. Every outcome returns HTTP status OK, so callers must
 * check IsOk and Message.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Server;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Model.DTOs.Web.Settings;

namespace SessionLimit.Data.Business.Services
{
    public class NativeSqlService : Interfaces.INativeSqlService
    {
        private readonly ISettingsRepository _settingsRepository;
        private readonly ConnectionStringsItem _connectionStrings;

        public NativeSqlService(ISettingsRepository settingsRepository, IServiceProvider serviceProvider)
        {
            _settingsRepository = settingsRepository;
            // The options value is read once here, so the connection string used by every later
            // call is the one present when this service was constructed.
            _connectionStrings = serviceProvider.GetRequiredService<IOptions<ConnectionStringsItem>>().Value;
        }

        public async Task<ResultItem> StartGrooming(GroomingRequestDto groomingRequest)
        {
            try
            {
                t_Settings? settingObj = await _settingsRepository.Get(a =>
                    a.IsDeleted == 0 && a.RowGUID == SettingsType.SessionGrooming);

                // A missing, deleted or empty settings row stops the request before any SQL runs.
                if (settingObj is null || settingObj.JSON.IsNullOrEmpty())
                    return new ResultItem { 
                        IsOk = false, Data = null, 
                        Message = "settingsObject null", 
                        StatusCode = HttpStatusCode.OK, 
                        Code = "" };   

                // JSON that deserializes to null also stops the request; malformed JSON ends up in
                // the catch block instead.
                var gSetting = settingObj.JSON?.Deserialize<GroomingSettingsDto>();
                if (gSetting is null)
                    return new ResultItem { 
                        IsOk = false, 
                        Data = null, Message = "gSetting null", 
                        StatusCode = HttpStatusCode.OK, Code = "" }; 

                // The helper returns a success flag and a message, and both are passed to the
                // caller unchanged.
                var (isOk, message) = Singleton<NativeSqlHelper>.Instance
                    .ExecuteSP(groomingRequest.GroomingType,
                        _connectionStrings.DbConnectionString,
                        gSetting.DataAge,
                        gSetting.NumberOfRecordsToBeDeleted);

                return new ResultItem
                {
                    IsOk = isOk, Data = null, 
                    Message = message, 
                    StatusCode = HttpStatusCode.OK, 
                    Code = ""
                };             
            }
            catch (Exception ex)
            {
                // Logs under code 9999; the null-conditional operators keep the log call itself
                // from failing when no declaring type is available.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 9999, true, null,
                    System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType?.Name);

                // The exception text is logged above; only a general message goes back in Message.
                return new ResultItem { 
                    IsOk = false, 
                    Data = null, 
                    Message = MessageConstants.UnwantedErrorOccurred, 
                    StatusCode = HttpStatusCode.OK, 
                    Code = "" };
            }        
        }
    }
}
