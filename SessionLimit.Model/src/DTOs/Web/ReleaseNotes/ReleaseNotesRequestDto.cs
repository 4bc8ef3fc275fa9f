/*
 * Requests release notes for a version string and a culture name.
 */
using System;

namespace SessionLimit.Model.DTOs.Web.ReleaseNotes
{
    public class ReleaseNotesRequestDto
    {
        public string Version { get; set; }
        public string CultureName { get; set; }
    }
}
