/*
 * Declares per-user multi-factor operations: reading MFA settings, recording the selected method,
 * getting a validation id, producing a QR code, and maintaining the user maps of MFA policies.
 */
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.Web.Policy.TFA;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IMfaMapsService
    {
        Task<MfaSettingsResponseDto> UserMfas(MfaInfoDto pMfaInfoDto);
        Task<ResultItem> UserMfaSelected(UserMfaSelectedRequestDto pUserMfaSelectedRequestDto);
        /// <summary>
        /// pAdded is a flag the caller passes together with the MfaInfoDto.
        /// </summary>
        Task<MfaInfoResponseDto> GetMfaValidationId(MfaInfoDto pMfaInfoDto, bool pAdded);
        /// <summary>
        /// Returns a plain string for a user id instead of a ResultItem.
        /// </summary>
        Task<string> GetQrCode(long pUserId);
        Task<ResultItem> AddOrUpdateMfaPolicyUserMaps(MfaPolicyUserMapsDto mfaPolicyUserMapsDto);
        Task<ResultItem> DeleteMfaPolicyUserMaps(long mfaPolicyId);
        Task<ResultItem> GetMfaPolicyUserMaps(long mfaPolicyId);   
    }
}
