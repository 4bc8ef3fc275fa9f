/*
 * Declares session operations: a multi-logon check, listing sessions for an agent request, session
 * totals, and a paged session search for one user with an optional timezone.
 */
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.Web.Session;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface ISessionService
    {
        /// <summary>
        /// pIdResponseItem defaults to null, so callers can leave it out.
        /// </summary>
        Task<ResultItem> SessionCheck(MultiLogonRequestDto pMultiLogonRequestDto, IdResponseDto pIdResponseItem = null);
        Task<MultiSessionResponseDto> GetSessionList(GetSessionListRequestDto pRequestDto);
        Task<ResultItem> GetTotalSessionsInfo();
        Task<ResultItem> GetPaginationData(PaginationItem<SessionsSearchDto> pItem, bool pagination, long pUserId, int? timezone);
    }
}
