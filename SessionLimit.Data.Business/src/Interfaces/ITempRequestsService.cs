/*
 * Declares storing a request JSON, a response JSON and a method name, returning the t_TempRequests
 * row.
 */
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface ITempRequestsService
    {
        Task<t_TempRequests> Add(string pRequestJson, string pResponseJson, string pMethod);
    }
}
