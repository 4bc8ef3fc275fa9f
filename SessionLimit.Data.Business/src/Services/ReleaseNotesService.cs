/*
 * Returns the descriptions of non-deleted release notes that match a requested version and
 * culture, wrapped in a ResultItem, and logs any exception before reporting failure.
 */
using AutoMapper;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs;
using SessionLimit.Model.DTOs.Web.ReleaseNotes;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Net;

namespace SessionLimit.Data.Business.Services;
public class ReleaseNotesService : IReleaseNotesService
{
    private readonly IMapper _mapper;
    private readonly IReleaseNotesRepository _releaseNotesRepository;

    public ReleaseNotesService(IMapper mapper, IReleaseNotesRepository releaseNotesRepository)
    {
        _mapper = mapper;
        _releaseNotesRepository = releaseNotesRepository;
    }
    public async Task<ResultItem> GetReleaseNotes(SessionLimit.Model.DTOs.Web.ReleaseNotes.ReleaseNotesRequestDto dto)
    {

        try
        {


            // The version must match exactly, while culture names are compared case-insensitively
            // by upper-casing both sides, so "en-us" matches "EN-US". Only the Description strings
            // are kept, so a request that matches nothing still succeeds with an empty list.
            var list = (await _releaseNotesRepository.GetList(x => x.IsDeleted == 0
              && x.ReleasedVersion == dto.Version && x.CultureName.ToUpper() == dto.CultureName.ToUpper())).ToList().Select(x => x.Description).ToList();


            return new ResultItem(true, list, "", HttpStatusCode.OK);
        }
        catch (Exception ex)
        {
            // The full exception text is logged under the declaring class's name.
            Singleton<LogHelper>.Instance.Write(ex.ToString(), 7093, true, null, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, false);
            // Failure shows only in the false flag and null data, because the status code stays
            // OK, so callers must check the flag.
            return new ResultItem(false, null, "", HttpStatusCode.OK);
        }


    }
}
