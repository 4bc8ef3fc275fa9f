/*
 * Repository for t_ADObjects rows. On top of the generic base class, it adds one method that
 * counts protected AD groups and protected organisational units that are not marked deleted.
 */
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using System.Net;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{


    public class ADObjectsRepository : EntityFrameworkRepositoryBase<t_ADObjects, SessionLimit20Arge>, IADObjectsRepository
    {

        private readonly SessionLimit20Arge sessionLimit20;




        public ADObjectsRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }


        /// <summary>
        /// Runs two count queries one after the other, because a single DbContext cannot run
        /// queries at the same time. It returns success with a tuple holding the protected group
        /// count first, then the protected OU count.
        /// </summary>
        public async Task<ResultItem> ProtectedAndUnprotectedADCount()
        {

            // Each count keeps only rows with IsDeleted == 0 and casts the enum members to long to
            // compare them with the scope id columns.
            var oGroupProtected = await sessionLimit20.t_ADObjects.AsNoTracking().Where(a => a.IsDeleted == 0 && a.ADObjectTypeScopeId == (long)ADObjectTypeEnum.Group && a.ProtectionScopeId == (long)UserTypeEnum.Protected).CountAsync();
            var oOUProtected = await sessionLimit20.t_ADObjects.AsNoTracking().Where(a => a.IsDeleted == 0 && a.ADObjectTypeScopeId == (long)ADObjectTypeEnum.OrganisationalUnit && a.ProtectionScopeId == (long)UserTypeEnum.Protected).CountAsync();

            return await Task.FromResult(new ResultItem(true, (oGroupProtected, oOUProtected), "", HttpStatusCode.OK, ""));
        }

    }
}
