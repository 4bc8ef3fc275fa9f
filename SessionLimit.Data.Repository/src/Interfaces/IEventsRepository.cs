/*
 * Repository contract for t_Events that adds six queries, all returning ResultItem: lookups keyed
 * by a session, user or computer id, and paged searches driven by PaginationItem DTOs.
 */
using SessionLimit.Data.Repository.DataAccess;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.DTOs.Web.Event;
using SessionLimit.Model.Items;
using System.Threading.Tasks;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Repository.Interfaces
{
    public interface IEventsRepository : IRepository<t_Events>
    {
        Task<ResultItem> GetSessionLastEvent(long pSessionId);
        /// <summary>
        /// Timezone is nullable here but a plain int in GetUsersLastEventList, so only this search
        /// lets callers omit it.
        /// </summary>
        Task<ResultItem> GetPaginationData(PaginationItem<EventsSearchDto> pItem, bool pagination, int? timezone);
        Task<ResultItem> GetUserLast20Event(long userId);
        Task<ResultItem> GetComputerLast20Event(long computerId);
        Task<ResultItem> GetUsersLastEventList(PaginationItem<DasboardSessionDto> pItem, bool pagination, int timezone);
        Task<ResultItem> GetUserAllEventPaginationData(PaginationItem<EventsSearchDto> pi);
    }
}
