/*
 * Declares one asynchronous grooming run driven by a GroomingRequestDto.
 */
using SessionLimit.Model.DTOs.Server;
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface INativeSqlService
    {
        Task<ResultItem> StartGrooming(GroomingRequestDto groomingRequest);
    }
}
