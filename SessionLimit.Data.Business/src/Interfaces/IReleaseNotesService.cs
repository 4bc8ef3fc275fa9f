/*
 * Declares one asynchronous release notes lookup driven by a ReleaseNotesRequestDto.
 */
using SessionLimit.Model.Items;
using Microsoft.Extensions.Logging;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.ReleaseNotes;

namespace SessionLimit.Data.Business.Interfaces;

public interface IReleaseNotesService
{
    Task<ResultItem> GetReleaseNotes(ReleaseNotesRequestDto notes);
}
