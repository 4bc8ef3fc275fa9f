/*
 * Declares OTP submission and linking an MFA record to a session by a nullable session id and a
 * logon unique id string.
 */
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IMfaValidationsService
    {
        Task<ResultItem> OtpPost(OtpRequestDto pOtpRequestDto);
        Task<ResultItem> MfaSessionSet(long pId, long? pSessionId, string logonUniqueId);
    }
}
