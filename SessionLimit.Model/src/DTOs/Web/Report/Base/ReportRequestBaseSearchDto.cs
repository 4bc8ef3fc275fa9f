/*
 * Base for report requests: validation requires a Guid and a non-empty Token.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Web.Report.Base
{
    public class ReportRequestBaseSearchDto
    {
        [Required]
        public Guid Guid { get; set; }

        [Required]
        public string Token { get; set; }
    }
}
