/*
 * Result of a login attempt: a success flag, a payload string, QR data, and the expiry date and
 * reference code for a one-time code.
 */
using SessionLimit.Model.Models;

namespace SessionLimit.Model.DTOs.Web.Authentication.Response
{
    public class ADLoginResponseDto
    {
        public bool IsLogin { get; set; }   
        public string? Data { get; set;}
        public string? qrData { get; set;}    
        public DateTime? OtpExpireDate { get; set; }
        public string? OtpReferenceCode { get; set; }
    }
}
