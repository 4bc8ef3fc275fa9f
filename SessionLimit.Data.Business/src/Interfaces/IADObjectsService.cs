/*
 * Declares asynchronous operations on AD objects: syncing incoming ADDto items into entities,
 * changing their type, counting protected objects and fetching details.
 */
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IADObjectsService
    {
        /// <summary>
        /// Takes ADDto items from the WebApiPrivate DTO namespace and returns t_ADObjects, not a
        /// ResultItem.
        /// </summary>
        Task<List<t_ADObjects>> ADObjectSync(List<Model.DTOs.WebApiPrivate.ADDto> pADList);

        Task<ResultItem> ADChangeType(List<long> pADSamAccountNameList, long pChangeType, long? pPolicyId);

        Task<ResultItem> TypeChangeNone(List<long> pLimitationSearchDto);

        Task<ResultItem> ProtectedAndUnprotectedADCount();

        Task<ResultItem> GetADObjectDetail(long pADObjectId);

    }
}
