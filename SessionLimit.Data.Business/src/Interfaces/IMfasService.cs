/*
 * Declares asynchronous CRUD for TFA policies on t_MfasDto, with deletion of one id or a list of
 * ids, each returning a ResultItem.
 */
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IMfasService
    {
        Task<ResultItem> GetTFAPolicyById(long id);
        Task<ResultItem> GetAllTFAPolicy();
        Task<ResultItem> AddTFAPolicy(t_MfasDto mfaPolicy);
        Task<ResultItem> UpdateTFAPolicy(t_MfasDto mfaPolicy);
        Task<ResultItem> DeleteTFAPolicy(long id);
        Task<ResultItem> DeleteTFAPolicies(List<long> idList);
    }
}
