/*
 * Reconciles the stored links between AD objects and exactly one user or one computer against a
 * freshly searched list of AD objects. Each method loads that owner's non-deleted map rows,
 * soft-deletes the rows whose AD object GUID is missing from the incoming list, and builds new
 * rows for incoming objects that have no live link yet. ADObjectMapUser writes both sets through
 * the repository's bulk update and bulk insert and returns true or false. ADObjectMapUserForAdSync
 * runs the same reconciliation but returns the two lists unsaved. Both methods log failures and
 * never rethrow.
 */
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;

/// <summary>
/// Business Logic Layer - Ad objeleri kullanıcı ve bilgisayar nesneleri ile ilişlendirilmesi.
/// </summary>
namespace SessionLimit.Data.Business.Services
{
    /// <summary>
    /// Its only state is the repository, so one instance can serve repeated reconciliations.
    /// </summary>
    public class ADObjectMapsService : IADObjectMapsService
    {
        #region Properties
        /// <summary>
        /// Supplies the map rows for reading, and the bulk write calls that only ADObjectMapUser
        /// uses.
        /// </summary>
        private readonly IADObjectMapsRepository _adObjectMapsRepository;
        #endregion

        public ADObjectMapsService(IADObjectMapsRepository adObjectMapsRepository)
        {
            _adObjectMapsRepository = adObjectMapsRepository;
        }

        /// <summary>
        /// AdObject nesesnin kullanıcı ve bilgisayar ile ilişlendiriliyor.
        /// </summary>
        /// <param name="pADItemList">Aramada bulunan AdObject nesneleri</param>
        /// <param name="pUserId">Kullanıcı Id</param>
        /// <param name="pComputerId">Bilgisayar Id</param>
        /// <returns>SUCCESS or FAIL</returns>
        public async Task<bool> ADObjectMapUser(List<t_ADObjects> pADItemList, long? pUserId = null, long? pComputerId = null)
        {
            // Any exception is logged in the catch and turned into a false result, including the
            // one a null pADItemList raises.
            try
            {
                string[] oIncludes = { "ADObject" };
                var oAddedList = new List<t_ADObjectMaps>();
                var oUpdatedList = new List<t_ADObjectMaps>();

                List<t_ADObjectMaps> oGet = new();
                // Exactly one owner id must be positive. pUserId 5 with pComputerId null loads
                // user rows, and pComputerId 7 with pUserId null loads computer rows. 5 with 7, or
                // both null, fall to the else branch, because a lifted comparison with null is
                // false. The ADObject include is needed because later matching reads
                // ADObject.ObjectGUID.
                if (pUserId > 0 && (pComputerId == null || pComputerId <= 0))
                {
                    oGet = await _adObjectMapsRepository.GetList(a => a.UserId == pUserId && a.IsDeleted == 0, oIncludes);
                }
                else if (pComputerId > 0 && (pUserId == null || pUserId <= 0))
                {
                    oGet = await _adObjectMapsRepository.GetList(a => a.ComputerId == pComputerId && a.IsDeleted == 0, oIncludes);
                }
                else
                {
                    // Rejects an ambiguous or missing owner before any read or write.
                    return false;
                }
                //DATABASE deki kullanıcı,bilgisayar bilgisi ve arama kriteri bulunan tüm ADObjeler boş ise
                if (oGet == null || oGet.Count == 0)
                {
                    // With no live rows, every incoming object becomes a new row, and the unused
                    // owner id keeps whatever null or non-positive value was passed. A null list
                    // throws here.
                    oAddedList.AddRange(pADItemList.Select(oADItems => new t_ADObjectMaps
                    {
                        UserId = pUserId,
                        ComputerId = pComputerId,
                        ADObjectId = oADItems.Id,
                        CreatedBy = Guid.NewGuid(),
                        CreatedAt = DateTime.UtcNow,
                        IsDeleted = 0
                    }));
                }
                //LDAP dan dönen assebmbly count = 0 ise DATABASE de ki sahip olduğu eşlemeleini temizle
                else if (pADItemList != null && pADItemList.Count == 0 && oGet != null && oGet.Count > 0)
                {
                    // An empty incoming list retires every live row. Marking IsDeleted 1 here
                    // matters because the next loop only touches rows still at 0, so no row is
                    // queued for update twice.
                    foreach (var item in oGet)
                    {
                        item.IsDeleted = 1;
                        item.ModifiedAt = DateTime.UtcNow;
                        item.ModifiedBy = Guid.NewGuid();
                        oUpdatedList.Add(item);
                    }
                }
                //Database de olan fakat LDAP dan dönen arama objelerinde olmayanları silinecekler listesine taşı
                //Database de olmayan, LDAP dan dönen arama objelerinde olanları eklenecekler listesine taşı
                if (oGet != null)
                {
                    // Rows were loaded with IsDeleted 0, so this retires only live rows whose AD
                    // object GUID is absent from the incoming list. For example, stored GUIDs A
                    // and B with incoming A soft-deletes only B.
                    foreach (var dbRow in oGet)
                    {
                        if (dbRow.IsDeleted == 0 && !pADItemList.Any(a => a.ObjectGUID == dbRow.ADObject.ObjectGUID))
                        {
                            dbRow.IsDeleted = 1;
                            dbRow.ModifiedAt = DateTime.UtcNow;
                            // Every changed row gets a new random GUID as ModifiedBy, so the value
                            // does not identify who made the change.
                            dbRow.ModifiedBy = Guid.NewGuid();
                            oUpdatedList.Add(dbRow);
                        }
                    }
                }
                if (pADItemList != null && oGet != null)
                {
                    // This loop runs even after the first branch has filled oAddedList, so the
                    // second half of the check below is what stops every object from being added
                    // twice.
                    foreach (var adItem in pADItemList)
                    {
                        // An object is added only when two things hold. No loaded row with the
                        // same GUID and a null Computer belongs to this owner, and no row already
                        // queued here has the same ADObject Id for this owner. The owner test
                        // accepts rows whose other id is null or non-positive, which matches the
                        // rows built above, so a repeated Id in the incoming list is queued once.
                        if (!oGet.Any(a => a.ADObject.ObjectGUID == adItem.ObjectGUID
                                         && a.Computer == null
                                         && ((!(a.ComputerId > 0) && a.UserId == pUserId)
                                         || (!(a.UserId > 0) && a.ComputerId == pComputerId))) &&
                           !oAddedList.Any(a => a.ADObjectId == adItem.Id && ((!(a.ComputerId > 0) && a.UserId == pUserId)
                                         || (!(a.UserId > 0) && a.ComputerId == pComputerId))))
                        {
                            oAddedList.Add(new t_ADObjectMaps
                            {
                                UserId = pUserId,
                                ComputerId = pComputerId,
                                ADObjectId = adItem.Id,
                                CreatedBy = Guid.NewGuid(),
                                CreatedAt = DateTime.UtcNow,
                                IsDeleted = 0
                            });
                        }
                    }
                }
                // Updates are written before inserts, and each bulk call is skipped when its list
                // is empty.
                if (oUpdatedList.Count > 0)
                {
                    await _adObjectMapsRepository.BulkUpdateAsync(oUpdatedList, null);
                }
                if (oAddedList.Count > 0)
                {
                    await _adObjectMapsRepository.BulkInsertAsync(oAddedList);
                }

                // Success is reported only after both writes finish without throwing.
                return await Task.FromResult(true);
            }
            catch (Exception oEx)
            {
                // Logs the full exception text with the declaring type's name, then falls through
                // to return false.
                Singleton<LogHelper>.Instance.Write(oEx.ToString(), 9003, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, false);
            }
            return await Task.FromResult(false);
        }

        /// <summary>
        /// Runs the same owner check and reconciliation as ADObjectMapUser but saves nothing. It
        /// returns the rows to insert first and the soft-deleted rows to update second. The updated
        /// rows are the loaded objects themselves, with IsDeleted, ModifiedAt and ModifiedBy
        /// already changed. An invalid owner or a logged exception yields two empty lists, which
        /// callers cannot tell apart from a sync that found no changes.
        /// </summary>
        public async Task<(List<t_ADObjectMaps>, List<t_ADObjectMaps>)> ADObjectMapUserForAdSync(List<t_ADObjects> pADItemList, long? pUserId = null, long? pComputerId = null)
        {
            try
            {
                string[] oIncludes = { "ADObject" };
                var oAddedList = new List<t_ADObjectMaps>();
                var oUpdatedList = new List<t_ADObjectMaps>();

                List<t_ADObjectMaps> oGet = new();
                if (pUserId > 0 && (pComputerId == null || pComputerId <= 0))
                {
                    oGet = await _adObjectMapsRepository.GetList(a => a.UserId == pUserId && a.IsDeleted == 0, oIncludes);
                }
                else if (pComputerId > 0 && (pUserId == null || pUserId <= 0))
                {
                    oGet = await _adObjectMapsRepository.GetList(a => a.ComputerId == pComputerId && a.IsDeleted == 0, oIncludes);
                }
                else
                {
                    // An ambiguous or missing owner gives empty lists here instead of false.
                    return (new List<t_ADObjectMaps>(), new List<t_ADObjectMaps>());
                }
                //DATABASE deki kullanıcı,bilgisayar bilgisi ve arama kriteri bulunan tüm ADObjeler boş ise
                if (oGet == null || oGet.Count == 0)
                {
                    oAddedList.AddRange(pADItemList.Select(oADItems => new t_ADObjectMaps
                    {
                        UserId = pUserId,
                        ComputerId = pComputerId,
                        ADObjectId = oADItems.Id,
                        CreatedBy = Guid.NewGuid(),
                        CreatedAt = DateTime.UtcNow,
                        IsDeleted = 0
                    }));
                }
                //LDAP dan dönen assebmbly count = 0 ise DATABASE de ki sahip olduğu eşlemeleini temizle
                else if (pADItemList != null && pADItemList.Count == 0 && oGet != null && oGet.Count > 0)
                {
                    // Setting IsDeleted to 1 here again keeps the following loop from queuing the
                    // same row a second time.
                    foreach (var item in oGet)
                    {
                        item.IsDeleted = 1;
                        item.ModifiedAt = DateTime.UtcNow;
                        item.ModifiedBy = Guid.NewGuid();
                        oUpdatedList.Add(item);
                    }
                }
                //Database de olan fakat LDAP dan dönen arama objelerinde olmayanları silinecekler listesine taşı
                //Database de olmayan, LDAP dan dönen arama objelerinde olanları eklenecekler listesine taşı
                if (oGet != null)
                {
                    foreach (var dbRow in oGet)
                    {
                        // As in ADObjectMapUser, a null pADItemList with existing rows throws on
                        // this check and ends in the catch.
                        if (dbRow.IsDeleted == 0 && !pADItemList.Any(a => a.ObjectGUID == dbRow.ADObject.ObjectGUID))
                        {
                            dbRow.IsDeleted = 1;
                            dbRow.ModifiedAt = DateTime.UtcNow;
                            dbRow.ModifiedBy = Guid.NewGuid();
                            oUpdatedList.Add(dbRow);
                        }
                    }
                }
                if (pADItemList != null && oGet != null)
                {
                    foreach (var adItem in pADItemList)
                    {
                        // The same owner-scoped duplicate test as above, so the returned insert
                        // list holds at most one row per incoming ADObject Id.
                        if (!oGet.Any(a => a.ADObject.ObjectGUID == adItem.ObjectGUID
                                         && a.Computer == null
                                         && ((!(a.ComputerId > 0) && a.UserId == pUserId)
                                         || (!(a.UserId > 0) && a.ComputerId == pComputerId))) &&
                           !oAddedList.Any(a => a.ADObjectId == adItem.Id && ((!(a.ComputerId > 0) && a.UserId == pUserId)
                                         || (!(a.UserId > 0) && a.ComputerId == pComputerId))))
                        {
                            oAddedList.Add(new t_ADObjectMaps
                            {
                                UserId = pUserId,
                                ComputerId = pComputerId,
                                ADObjectId = adItem.Id,
                                CreatedBy = Guid.NewGuid(),
                                CreatedAt = DateTime.UtcNow,
                                IsDeleted = 0
                            });
                        }
                    }
                }

                // Nothing has been written yet, and the caller must persist both lists in the
                // order it needs.
                return await Task.FromResult((oAddedList, oUpdatedList));
            }
            catch (Exception oEx)
            {
                Singleton<LogHelper>.Instance.Write(oEx.ToString(), 9003, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, false);
            }
            // Reached only after the catch has logged, so empty lists here mean failure, not "no
            // changes".
            return await Task.FromResult((new List<t_ADObjectMaps>(), new List<t_ADObjectMaps>()));
        }
    }
}
