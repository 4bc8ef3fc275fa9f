/*
 * Declares event operations: adding one event or an offline batch, paged and exportable queries,
 * the last 20 events of a user or computer, and emailing reports.
 */
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.DTOs.Web.Event;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IEventsService
    {
        Task<ResultItem> EventAdd(SessionPolicyDto pSessionPolicyDto);
        /// <summary>
        /// Offline batches take a list plus the caller's IP address, unlike EventAdd.
        /// </summary>
        Task<ResultItem> OfflineEventAdd(List<SessionPolicyDto> pSessionPolicyDto, string pIpAddress);
        /// <summary>
        /// The pagination flag and a nullable timezone are passed separately from the paging item.
        /// </summary>
        Task<ResultItem> GetPaginationData(
            PaginationItem<EventsSearchDto>
                pItem, bool pagination, int? timezone);
        Task<ResultItem> GetUserLast20Event(long id);
        Task<ResultItem> GetComputerLast20Event(long id);
        Task<ResultItem> SendEmailAttachment(SendReportEmailItem<EventsSearchDto> sendReport);
        /// <summary>
        /// Here timezone is a non-nullable int, and exportData is a flag separate from pagination.
        /// </summary>
        Task<ResultItem> GetUsersLastEventList(PaginationItem<DasboardSessionDto> pItem, bool pagination, bool exportData, int timezone);
        Task<ResultItem> GetUserAllEventPaginationData(PaginationItem<EventsSearchDto> pi);
    }
}
