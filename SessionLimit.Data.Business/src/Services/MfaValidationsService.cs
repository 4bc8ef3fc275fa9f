/*
 * Checks a one-time code submitted against a pending MFA validation row, records the outcome, and
 * later binds the resulting logon session to that row. OtpPost loads a Waiting row that matches
 * the request's id and option. It then either validates the code against the user's newest
 * authenticator secret or compares it with the code and expiry stored on the row. A match moves
 * the row to Success and marks its session active. A miss increments AttemptCount, and the third
 * miss moves the row to Denied and adds an activity-denied log. MfaSessionSet then writes
 * SessionId and LogonUniqueId onto a row by id, and both methods turn exceptions into a failed
 * ResultItem after logging them.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using System.Security.Claims;
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Extensions;

namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Works over the validation, key, activity-denied and user repositories; the settings service
    /// is used here only to build the log service.
    /// </summary>
    public class MfaValidationsService : Interfaces.IMfaValidationsService
    {
        private readonly IMfaValidationsRepository _mfaValidationsRepository;
        private readonly IMfaKeysRepository _mfaKeysRepository;
        private readonly IActivityDeniedLogsRepository _activityDeniedLogsRepository;
        private readonly IUsersRepository _usersRepository;
        private readonly Interfaces.ISettingsService _settingsService;
        /// <summary>
        /// Sends syslog entries for successful and failed code checks in OtpPost.
        /// </summary>
        private LogService _logService;

        /// <summary>
        /// Constructor of MfaValidationsService
        /// </summary>
        public MfaValidationsService(
            IMfaValidationsRepository mfaValidationsRepository,
            IMfaKeysRepository mfaKeysRepository, 
            IActivityDeniedLogsRepository activityDeniedLogsRepository, 
            IUsersRepository usersRepository, 
            Interfaces.ISettingsService settingsService)
        {
            _mfaValidationsRepository = mfaValidationsRepository;
            _mfaKeysRepository = mfaKeysRepository;
            _activityDeniedLogsRepository = activityDeniedLogsRepository;
            _usersRepository = usersRepository;
            _settingsService = settingsService;
            // The log service is built here from the injected settings service rather than being
            // injected itself.
            _logService = new LogService(_settingsService);
        }

        /// <summary>
        /// Returns IsOk true with OtpValidation false both when no Waiting row matches and when the
        /// code is wrong. IsOk false signals only a missing key, a failed save or an exception, so
        /// callers must read OtpValidation to know whether the code passed.
        /// </summary>
        public async Task<ResultItem> OtpPost(OtpRequestDto pOtpRequestDto)
        {
            try
            {
                OtpResponseDto oOtpResponseDto = new OtpResponseDto { OtpValidation = false };
                // These paths are requested with the row because the syslog entries later read
                // User.Domain.NetBIOS and Computer.Domain.NetBIOS from it.
                string[] includes = ["User.Domain", "Computer.Domain"];
                // Only a non-deleted row that is still Waiting and whose option matches the
                // request qualifies. A row already set to Success, Denied or Expired comes back
                // null, so the same row cannot be accepted twice.
                var oMfaValidationRow = await _mfaValidationsRepository.Get(a => a.IsDeleted == 0 && a.Id == pOtpRequestDto.MfaValidationId && a.StatuScopeId == (long)MfaValidationsStateEnum.Waiting && a.OptionScopeId == pOtpRequestDto.MfaOptionsScopeId, includes);

                // An unknown or no-longer-waiting row is answered as an ordinary failed
                // validation, with no log entry and no attempt counted.
                if (oMfaValidationRow == null)
                {
                    oOtpResponseDto.OtpValidation = false;
                    return new ResultItem
                    {
                        IsOk = true,
                        Data = oOtpResponseDto
                    };
                }
                
                // İşlemi yapan kullanici. Log icin kullanilacak
                var user = await _usersRepository.Get(p => p.Id == oMfaValidationRow.UserId && p.IsDeleted == 0);

                //OptionsScope Authenticator ise
                if (oMfaValidationRow.OptionScopeId == (long)MfaOptionsEnum.Authenticatior)
                {
                    //Secretkey aliniyor
                    var omfaKeys = await _mfaKeysRepository.GetList(a => a.UserId == oMfaValidationRow.UserId && a.IsDeleted == 0);
                    // With no key rows the user has no authenticator secret, and the request fails
                    // without counting an attempt.
                    if (omfaKeys == null || !omfaKeys.Any())
                    {
                        return new ResultItem
                        {
                            IsOk = false,
                            Data = null,
                            Message = "omfaKeys",
                            StatusCode = System.Net.HttpStatusCode.BadRequest,
                            Code = "-1",
                        };
                    }

                    // A user may have several key rows, and only the most recently created one is
                    // checked. Its stored secret is decrypted with the application-wide key string
                    // before validation.
                    var mfaKey = omfaKeys.OrderByDescending(a => a.CreatedAt).FirstOrDefault();
                    var secretkey = mfaKey.SecretKey.ToDecrypt(ApplicationStatics.ProcudctGUIDStr);
                    //OTP kod kontrolü yapiliyor
                    if (Singleton<AuthenticatorHelper>.Instance.ValidateQRCodeData(secretkey, pOtpRequestDto.OtpCode))
                    {
                        //Secretkey Bulunmus ve kod dogrulanmis ise secretkeyin IsUsed degeri '1' yapiliyor
                        if (!mfaKey.IsUsed)
                        {
                            // Only the first successful use of a key flags it; later successes
                            // with the same key skip this save.
                            mfaKey.IsUsed = true;
                            mfaKey.ModifiedAt = DateTime.UtcNow;
                            mfaKey.ModifiedBy = Guid.NewGuid();

                            var resonse = await _mfaKeysRepository.Update(mfaKey);
                            if (resonse == null)
                            {
                                return new ResultItem
                                {
                                    IsOk = false,
                                    Data = null,
                                    Message = "oIsUsedTrueSet",
                                    StatusCode = System.Net.HttpStatusCode.BadRequest,
                                    Code = "-1",
                                };
                            }
                        }

                        // The row becomes Success and stores the submitted code; because the
                        // lookup requires Waiting, this row cannot be validated again.
                        oMfaValidationRow.ModifiedAt = DateTime.UtcNow;
                        oMfaValidationRow.ModifiedBy = Guid.NewGuid();
                        oMfaValidationRow.StatuScopeId = (long)MfaValidationsStateEnum.Success;
                        oMfaValidationRow.OTPCode = pOtpRequestDto.OtpCode;
                        oMfaValidationRow.IsSessionActive = true;

                        var oUpdatemfaValidationsRow = await _mfaValidationsRepository.Update(oMfaValidationRow);
                        if (oUpdatemfaValidationsRow == null)
                        {
                            return new ResultItem
                            {
                                IsOk = false,
                                Data = null,
                                Message = "oUpdatemfaValidationsRow",
                                StatusCode = System.Net.HttpStatusCode.BadRequest,
                                Code = "-1",
                            };
                        }

                        oOtpResponseDto.OtpValidation = true;

                        // The user row only decides whether to log; the logged names come from the
                        // included User and Computer of the validation row.
                        if (user != null)
                        {
                            await _logService.AddSyslog(SysEventLogChildEnum.LogSuccess2FAOperations, new SendSyslogMessageDto()
                            {
                                IpAddress = pOtpRequestDto.IpAddress,
                                SamAccountName = oMfaValidationRow.User.Domain.NetBIOS + "/" + oMfaValidationRow.User.SamAccountName,
                                ComputerName =
                                    oMfaValidationRow.Computer.Domain.NetBIOS + "/" + oMfaValidationRow.Computer.Name,
                                LogonType = pOtpRequestDto.IsRemote ? "Remote" : "Interactive",
                                ScopeId = pOtpRequestDto.MfaOptionsScopeId.ToString()
                            }, "MS-120");
                        }

                        return new ResultItem
                        {
                            IsOk = true,
                            Data = oOtpResponseDto
                        };
                    }
                }
                //OptionsScope'a baska birsey geldi ise (Email)
                else
                {
                    // Email path: the submitted code must equal the stored OTPCode exactly, and
                    // the current UTC time must be at or before OTPExpireDate. For example, with
                    // an expiry of 10:05:00, a submission at 10:05:00 passes and one at 10:05:01
                    // falls through to the failure path.
                    if (DateTime.UtcNow <= oMfaValidationRow.OTPExpireDate && oMfaValidationRow.OTPCode.Equals(pOtpRequestDto.OtpCode))
                    {
                        List<t_MfaValidations> oMfaValidList = new List<t_MfaValidations>();

                        oMfaValidationRow.ModifiedAt = DateTime.UtcNow;
                        oMfaValidationRow.ModifiedBy = Guid.NewGuid();
                        oMfaValidationRow.StatuScopeId = (long)MfaValidationsStateEnum.Success;
                        oMfaValidationRow.IsSessionActive = true;

                        // Collects the other unexpired rows that are still Waiting for the same
                        // user and computer, so codes issued earlier to that machine stop working
                        // once this one succeeds.
                        var omfaValidations = await _mfaValidationsRepository.GetList(a =>
                        a.UserId == oMfaValidationRow.UserId && a.ComputerId == oMfaValidationRow.ComputerId && a.OTPExpireDate > DateTime.UtcNow && a.Id != oMfaValidationRow.Id && a.StatuScopeId == (long)MfaValidationsStateEnum.Waiting);

                        if (omfaValidations is not null && omfaValidations.Any())
                        {
                            foreach (var item in omfaValidations)
                            {
                                item.ModifiedAt = DateTime.UtcNow;
                                item.ModifiedBy = Guid.NewGuid();
                                // Each older pending row is set to Expired and saved together with
                                // the successful row.
                                item.StatuScopeId = (long)MfaValidationsStateEnum.Expired;
                                oMfaValidList.Add(item); 
                            }
                        }

                        // The successful row is added last, so the list always holds at least this
                        // row and the UpdateRange call is never empty.
                        oMfaValidList.Add(oMfaValidationRow);

                        var oUpdatemfaValidationsRow = await _mfaValidationsRepository.UpdateRange(oMfaValidList);
                        if (oUpdatemfaValidationsRow == null)
                        {
                            return new ResultItem
                            {
                                IsOk = false,
                                Data = null,
                                Message = "oUpdatemfaValidationsRow",
                                StatusCode = System.Net.HttpStatusCode.BadRequest,
                                Code = "-1",
                            };
                        }

                        oOtpResponseDto.OtpValidation = true;

                        if (user != null)
                        {
                            await _logService.AddSyslog(SysEventLogChildEnum.LogSuccess2FAOperations, new SendSyslogMessageDto()
                            {
                                IpAddress = pOtpRequestDto.IpAddress,
                                SamAccountName = oMfaValidationRow.User.Domain.NetBIOS + "/" + oMfaValidationRow.User.SamAccountName,
                                ComputerName =
                                    oMfaValidationRow.Computer.Domain.NetBIOS + "/" + oMfaValidationRow.Computer.Name,
                                LogonType = pOtpRequestDto.IsRemote ? "Remote" : "Interactive",
                                ScopeId = pOtpRequestDto.MfaOptionsScopeId.ToString()
                            }, "MS-173");
                        }

                        return new ResultItem
                        {
                            IsOk = true,
                            Data = oOtpResponseDto
                        };
                    }

                }

                //Kod doğru degilse
                if (user != null)
                {
                    // Reached when the authenticator code does not validate, or when the email
                    // code is wrong or expired.
                    await _logService.AddSyslog(SysEventLogChildEnum.LogFail2FAOperations, new SendSyslogMessageDto()
                    {
                        IpAddress = pOtpRequestDto.IpAddress,
                        SamAccountName = oMfaValidationRow.User.Domain.NetBIOS + "/" + oMfaValidationRow.User.SamAccountName,
                        ComputerName = oMfaValidationRow.Computer.Domain.NetBIOS + "/" + oMfaValidationRow.Computer.Name,
                        LogonType = pOtpRequestDto.IsRemote ? "Remote" : "Interactive",
                        ScopeId = pOtpRequestDto.MfaOptionsScopeId.ToString()
                    }, "MS-190");
                }
                //AttempCount sayisi arttiriliyor
                oMfaValidationRow.AttemptCount++;
                // The incremented count is saved by the Update further down, whether or not this
                // miss denies the row.
                oMfaValidationRow.ModifiedAt = DateTime.UtcNow;
                oMfaValidationRow.ModifiedBy = Guid.NewGuid();

                //AttempCount 3. Girisi oldu ise
                if (oMfaValidationRow.AttemptCount == 3)
                {
                    // The check is for exactly 3, so misses take the count from 0 to 1 and 1 to 2
                    // while the row stays Waiting, and 2 to 3 denies it. A fourth try then finds
                    // no Waiting row and gets the not-found answer.
                    oMfaValidationRow.StatuScopeId = (long)MfaValidationsStateEnum.Denied;

                    //eğer kullanıcı access denied ise activitydenied eventine loga aktarılıyor
                    var odeniedLogs = await _activityDeniedLogsRepository.Add(new t_ActivityDeniedLogs
                    {
                        ActivityTypeScopeId = (long)MfaEnum.ActivityType,
                        ComputerId = oMfaValidationRow.ComputerId,
                        UserId = oMfaValidationRow.UserId,
                        CreatedAt = DateTime.UtcNow,
                        CreatedBy = Guid.NewGuid(),
                        IsDeleted = 0,
                        IsRemote = pOtpRequestDto.IsRemote,
                        IPAddress = pOtpRequestDto.IpAddress
                    });

                    // If the denied log cannot be added, the method returns here before the
                    // Update, so neither the incremented count nor the Denied state is saved.
                    if (odeniedLogs == null)
                    {
                        return new ResultItem
                        {
                            IsOk = false,
                            Data = null,
                            Message = "Access Denied Bilgisi Eklenemedi.",
                            StatusCode = System.Net.HttpStatusCode.BadRequest,
                            Code = "-1",
                        };
                    }
                }

                // Persists the attempt count, and Denied once it is reached; the response still
                // carries OtpValidation false.
                var omfaResponse = await _mfaValidationsRepository.Update(oMfaValidationRow);
                if (omfaResponse == null)
                {
                    return new ResultItem
                    {
                        IsOk = false,
                        Data = null,
                        Message = "",
                        StatusCode = System.Net.HttpStatusCode.BadRequest,
                        Code = "-1",
                    };
                }

                return new ResultItem
                {
                    IsOk = true,
                    Data = oOtpResponseDto
                };
            }
            catch (Exception ex)
            {
                // Logs the full exception text under code 2002 with the class name, and returns
                // the exception message to the caller.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 2002, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                return new ResultItem
                {
                    IsOk = false,
                    Data = null,
                    Message = ex.Message,
                    StatusCode = System.Net.HttpStatusCode.BadRequest,
                    Code = "-1",
                };
            }
        }
        
        /// <summary>
        /// Looks the row up by Id alone, without checking IsDeleted or status. It returns IsOk
        /// false with HTTP status OK when the row is missing, the save fails or an exception
        /// occurs, and IsOk true when the row is already bound or was just updated.
        /// </summary>
        public async Task<ResultItem> MfaSessionSet(long pId, long? pSessionId, string logonUniqueId)
        {
            var response = new ResultItem { IsOk = false, StatusCode = System.Net.HttpStatusCode.OK, Message = "" };
            try
            {
                var mfaValidation = await _mfaValidationsRepository.Get(a => a.Id == pId);
                if (mfaValidation == null)
                    return await Task.FromResult(response);

                // A row with both a SessionId and a non-empty LogonUniqueId counts as already
                // bound and is reported as success without being overwritten. If only one of the
                // two is present, the row is updated.
                if (mfaValidation.SessionId.HasValue && mfaValidation.LogonUniqueId.IsNotNullOrEmpty())
                {
                    response.IsOk = true;
                    return await Task.FromResult(response);
                }

                // Null arguments keep the stored values, while an empty logonUniqueId is still
                // written.
                if (logonUniqueId != null) mfaValidation.LogonUniqueId = logonUniqueId;
                if (pSessionId.HasValue) mfaValidation.SessionId = pSessionId;
                mfaValidation.ModifiedAt = DateTime.UtcNow;
                mfaValidation.ModifiedBy = Guid.NewGuid();

                // The entity returned by this Update is passed to a second Update, and only the
                // second result decides success.
                var omfaValidation = await _mfaValidationsRepository.Update(mfaValidation);
                var oUpdatedMfaValidation = await _mfaValidationsRepository.Update(omfaValidation);

                if (oUpdatedMfaValidation == null)
                    return await Task.FromResult(response);

                response.IsOk = true;
                return await Task.FromResult(response);
            }
            catch (Exception ex)
            {
                // Logs the exception under code 2151 and returns the response prepared above,
                // which still has IsOk false.
                Singleton<LogHelper>.Instance.Write(ex.ToString(), 2151, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(response);
            }
        }
    }
}
