/*
 * Runs a paged, searchable session query for the current user through Dapper and returns the
 * outcome as a ResultItem. The method fills parameters from the pagination item, joins three
 * stored SQL strings into one command, and hands both to QueryWithPagination.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.Base;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;
using SessionLimit.Web.Common.Utilities;
using System;
using System.Threading.Tasks;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public partial class EventsRepository : EntityFrameworkRepositoryBase<t_Events, SessionLimit20Arge>, IEventsRepository
    {

        public async Task<ResultItem> GetSessionsWithPagination( int timezone ,bool pagination, PaginationItem<DasboardSessionDto> pItem )
        {
            var parameters = new DynamicParameters();

            parameters.Add( "@searchString", pItem.SearchString );
            parameters.Add( "@orderBy", pItem.OrderColumnName );
            parameters.Add( "@startRow", pItem.StartRow );
            // With pagination off, the row window still starts at StartRow but ends at 1000000
            // instead of the page end.
            parameters.Add( "@endRow", pagination ? pItem.EndRow : 1000000 );
            // These two outputs take no input value, so the SQL can write its counts into them.
            parameters.Add( "@total", direction: System.Data.ParameterDirection.Output );
            parameters.Add( "@totalDisplay", direction: System.Data.ParameterDirection.Output );
            // Limits the query to the signed-in user through the session's 32-bit id.
            parameters.Add( "@p_32bitUserId", SessionManager.Get32BitString() );
            parameters.Add("@Timezone", timezone);
            // The three SQL strings are joined into a single command sent in one call.
            var sSQL = StoredProc.SessionSaWithPagination +
                StoredProc.TotalRecord +
                StoredProc.TotalDisplay;

            var result = await this.QueryWithPagination<DasboardSessionDto>( sSQL, parameters );

            return result;
        }
    }
}
