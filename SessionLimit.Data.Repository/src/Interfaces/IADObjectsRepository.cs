/*
 * Repository contract for t_ADObjects rows that adds one parameterless query returning a
 * ResultItem.
 */
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.Items;
using System.Threading.Tasks;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Repository.Interfaces
{
    public interface IADObjectsRepository : IRepository<Model.Models.t_ADObjects>
    {
        Task<ResultItem> ProtectedAndUnprotectedADCount();
    }
}
