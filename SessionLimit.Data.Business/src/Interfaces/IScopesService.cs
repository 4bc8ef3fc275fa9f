/*
 * Declares one asynchronous method, UstKodIdGoreListeGetir, that takes a long id and returns a
 * ResultItem.
 */
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IScopesService
    {
        Task<ResultItem> UstKodIdGoreListeGetir(long pParenId);
    }
}
