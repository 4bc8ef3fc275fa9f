/*
 * Pairs an object GUID with a name for report lookups.
 */
using System;

namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class ReportLookupDto
    {
        public Guid ObjectGuid { get; set; }
        public string Name { get; set; }
    }
}
