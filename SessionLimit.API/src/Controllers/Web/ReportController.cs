/*
 * Exposes the report endpoints and passes each request to the injected report service. Every
 * action awaits one service call and branches on the returned IsOk flag. Success becomes 200 and
 * failure becomes 400. ShowReportByGuid renders a view with the service data. SendReportEmail
 * first checks for an address and then makes the same service call, returning the result object
 * instead of a view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.Report.Search;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;

namespace SessionLimit.API.Controllers.Web
{
    /// <summary>
    /// The [controller] token resolves to Report, so AddReport is reached at
    /// api/seslim/web/Report/AddReport.
    /// </summary>
    [Route("api/seslim/web/[controller]")]
    public class ReportController : ReportControllerBase
    {
        IConfiguration config;
        private readonly IReportService reportService;

        public ReportController(IConfiguration config, IReportService _reportService)
        {
            this.config = config;
            reportService = _reportService;
        }

        [HttpPost("AddReport")]
        public async Task<ActionResult> AddReport(IFormFile reportWithFormFileDto)
        {
            // The uploaded file goes straight to the service. On failure the whole result object
            // becomes the 400 body, so the caller still gets its message.
            var result = await reportService.AddReportAsync(reportWithFormFileDto);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);

        }

        [HttpGet("GetAllReportLookup")]
        public async Task<ActionResult> GetAllReportLookup()
        {
            var result = await reportService.GetAllReportLookup();

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        [HttpGet("GetReportParametersByGuid")]
        public async Task<ActionResult> GetReportParametersByGuid(string reportGuid)
        {
            var result = await reportService.GetReportParametersByGuid(reportGuid);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        [HttpPost("ShowReportByGuid")]
        public async Task<ActionResult> ShowReportByGuid([FromForm] ReportRequestDto pReportRequestDto)
        {
            // Fields are bound from form data. On success the service's Data is handed to the view
            // through ViewBag.WebReport. On failure only the message text is sent back, not the
            // result object.
            var result = await reportService.ShowReportByGuid(pReportRequestDto);

            if (result.IsOk)
            {
                ViewBag.WebReport = result.Data;
                return View();
            }
            else
            {
                return BadRequest(result.Message);
            }

        }

        [HttpPost("SendReportEmail")]
        public async Task<ActionResult> SendReportEmail(ReportRequestDto pReportRequestDto)
        {
            // Without an address the service only renders the report and mails nothing.
            if (pReportRequestDto.Email.IsNullOrEmpty())
                return BadRequest(new ResultItem(false, null, MessageConstants.CheckMailAdress, System.Net.HttpStatusCode.BadRequest, "-1"));

            // This is the same service call ShowReportByGuid makes. Here its result is returned as
            // data rather than rendered.
            var result = await reportService.ShowReportByGuid(pReportRequestDto);

            if (result.IsOk)
            {
                return Ok(result);
            }
            else
            {
                return BadRequest(result);
            }

        }

    }
}
