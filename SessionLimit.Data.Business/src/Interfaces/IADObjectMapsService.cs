/*
 * Declares asynchronous mapping of t_ADObjects lists to a user or computer, with both ids optional
 * and null by default.
 */
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IADObjectMapsService
    {
        Task<bool> ADObjectMapUser(List<t_ADObjects> pADItemList, long? pUserId = null, long? pComputerId = null);
        /// <summary>
        /// Returns two t_ADObjectMaps lists as a tuple instead of a bool, and takes the same
        /// optional ids.
        /// </summary>
        Task<(List<t_ADObjectMaps>, List<t_ADObjectMaps>)> ADObjectMapUserForAdSync(List<t_ADObjects> pADItemList, long? pUserId = null, long? pComputerId = null);
    }
}
