/*
 * Stores a request JSON, a response JSON and a method name as a new row, and returns whatever the
 * repository's Add returns. Each row gets a fresh random GUID as CreatedBy rather than a user
 * identity.
 */
using System;
using System.Threading.Tasks;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.Models;

namespace SessionLimit.Data.Business.Services
{
    public class TempRequestsService : ITempRequestsService
    {
        private readonly ITempRequestsRepository _tempRequestsRepository;

        public TempRequestsService(ITempRequestsRepository tempRequestsRepository)
        {
            _tempRequestsRepository = tempRequestsRepository;
        }

        public async Task<t_TempRequests> Add(string pRequestJson, string pResponseJson, string pMethod)
        {
            var entity = new t_TempRequests()
            {
                CreatedAt = DateTime.UtcNow,
                CreatedBy = Guid.NewGuid(),
                RequestJSON = pRequestJson,
                ResponseJSON = pResponseJson,
                RequestMethod = pMethod,
                IsDeleted = 0
            };

            var data = await _tempRequestsRepository.Add(entity);

            // Task.FromResult wraps a value that already exists, so this simply returns data.
            return await Task.FromResult(data);
        }
    }
}
