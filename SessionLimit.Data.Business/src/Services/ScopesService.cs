/*
 * Loads the scope records that are not soft-deleted and whose ParentId equals the given id, maps
 * them to ScopeDto objects and wraps the outcome in a ResultItem. The repository and mapper it
 * uses come in through the constructor.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Web.Scope;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Net;
using System.Reflection;

namespace SessionLimit.Data.Business.Services
{
    public class ScopesService : IScopesService
    {
        private readonly IScopesRepository _scopeRepository;
        private readonly IMapper _mapper;

        public ScopesService(IScopesRepository scopeRepository, IMapper mapper)
        {
            _scopeRepository = scopeRepository;
            _mapper = mapper;
        }

        public async Task<ResultItem> UstKodIdGoreListeGetir(long pParenId)
        {
            try
            {
                // Only rows with IsDeleted equal to 0 and an exactly matching ParentId are
                // fetched.
                var sonuc = await _scopeRepository.GetList(a => a.IsDeleted == 0 && a.ParentId == pParenId);
                if (!sonuc.Any())
                {
                    // An empty match returns success false with MessageConstants.Failed, but the
                    // status is still HttpStatusCode.OK.
                    return new ResultItem(false, null, MessageConstants.Failed, HttpStatusCode.OK);
                }
                return new ResultItem(true, _mapper.Map<List<ScopeDto>>(sonuc), "", HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // The exception message and this class's name are logged, and the caller gets a
                // false result with an empty message instead of the exception.
                Singleton<LogHelper>.Instance.Write(ex.Message, 8159, isError: true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
                return await Task.FromResult(new ResultItem(false, null, "", HttpStatusCode.OK));
            }
        }
    }
}
