/*
 * Plain data types and constants with no behaviour of their own. SLSmsSettingsItem holds an HTTP
 * request description for sending SMS, and embeds a TokenRequestItem describing a separate token
 * request. SettingsType gives fixed GUID keys for categories of settings. MimeTypes gathers
 * file-type strings. UsersChangeTypeDto carries a list of entries, a scope id and an optional
 * policy id for changing the type of users.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Text.Json;

namespace SessionLimit.Model
{
    #region Items
    namespace Items
    {
        /// <summary>
        /// Describes one outgoing HTTP call as strings: URL, method, content type, accept value,
        /// header and body. It also carries the credentials, originator and token fields that go
        /// with the call, and every string is null until set.
        /// </summary>
        public class SLSmsSettingsItem
        {
            public string ApiUrl { get; set; }
            public string ContentType { get; set; }
            public string HttpAccept { get; set; }
            public string MethodType { get; set; }
            public string RequestBody { get; set; }
            public string Header { get; set; }
            /// <summary>
            /// Nullable, so it has three states: true, false, and null when no value was given.
            /// </summary>
            public bool? UseAuthorizeRequest { get; set; }
            /// <summary>
            /// Holds the details of a second request, kept apart from the SMS request's own URL,
            /// method, headers and body.
            /// </summary>
            public TokenRequestItem TokenRequestItem { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            public string Originator { get; set; }
            public string Token { get; set; }
        }
        public class TokenOptionItem
        {
            /// <summary>
            /// A const belongs to the type rather than to an instance, so it is not a settable
            /// property like AccessTokenExpiration.
            /// </summary>
            public const string Scope = "TokenOptions";
            public double AccessTokenExpiration { get; set; }
        }

        /// <summary>
        /// Has the same request fields as SLSmsSettingsItem but no credentials, originator or
        /// token.
        /// </summary>
        public class TokenRequestItem
        {
            public string MethodType { get; set; }
            public string ApiUrl { get; set; }
            public string HttpAccept { get; set; }
            public string ContentType { get; set; }
            public string Header { get; set; }   
            public string RequestBody { get; set; }
        }

    }
    #endregion
    #region Enums
    namespace Enums
    {
        /// <summary>
        /// Each key is parsed from its literal once, when the class is first initialised. The
        /// fields are static but not readonly, so code elsewhere can reassign them.
        /// </summary>
        public static class SettingsType
        {
            #region Basic Settings
            public static Guid AgentSettings = Guid.Parse("4AB66F72-6474-4AEC-8591-3D58690B087E");
            public static Guid ServerSettings = Guid.Parse("11DBA59A-7D98-4056-AD40-EF41F1B801BD"); // Server Ayarları
            public static Guid EventGrooming = Guid.Parse("F594716F-30D5-460A-8BD6-CEFF867FF132"); // Event Temizleme
            public static Guid SessionGrooming = Guid.Parse("DD398448-5CC5-4F5F-9573-0B6C0F9F3492"); // Oturum Temizleme Planı
            public static Guid BuiltInUserSettings = Guid.Parse("FB6CF91C-870C-4AA5-9238-796BEDD5ABF3"); // Yerel Kullanıcı için Ayarlar
            public static Guid NotificationSettings = Guid.Parse("3E0DDCA5-E1DF-40A4-961F-35DDE58DD33E"); // Bildirim Ayarları
            public static Guid LicenseSettings = Guid.Parse("FACA70B5-2488-4C8F-BCB6-96A37BB8EAC4"); // Lisans Ayarları
            public static Guid MachineSettings = Guid.Parse("7A45E58B-3258-473C-A82E-E1448F414EFC");
            public static Guid SyslogSettings = Guid.Parse("FFBE5253-FDBE-4634-9EEC-647D329BE867"); // SysLog Ayarları
            public static Guid TeamsSettings = Guid.Parse("17A488F3-7968-4BF2-AD6D-B1BD27BE4C4C"); // Teams Ayarları
            public static Guid GeneralNotificationSettings = Guid.Parse("57125B75-208E-4341-A327-4D0590770A55"); // Genel Bildirim Ayarları
            public static Guid Portal2FASettings = Guid.Parse("BF0FE601-31FF-4F22-A00B-AD4904591D8B"); // Portal 2FA Ayarları
            public static Guid SmsTextSettings = Guid.Parse("279A5F6D-D81B-4874-A372-F861E87AFE6E");
            public static Guid SyslogMessageSettings = Guid.Parse("093C5DA3-FE61-443C-807C-3D7F72A2911C"); // SysLog Mesajları
            
            #endregion


        }

        /// <summary>
        /// Mixes two kinds of values: some constants are file extensions with a leading dot, and
        /// others are full MIME type strings.
        /// </summary>
        public class MimeTypes
        {
            public const string JPEG = ".jpeg";
            public const string JPG = ".jpg";
            public const string PNG = ".png";
            public const string BMP = ".bmp";
            public const string GIF = ".gif";
            public const string SVG = ".svg";
            public const string ICO = ".ico";
            public const string WORD = "application/msword";
            public const string EXCEL = "application/excel";
            public const string PPT = "application/mspowerpoint";
            public const string WORDX = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
            public const string EXCELX = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            public const string ODT = "application/vnd.oasis.opendocument.text";
            public const string ODS = "application/vnd.oasis.opendocument.spreadsheet";
            public const string RTF = "application/rtf";
            public const string PDF = ".pdf";
            public const string MSDOC = "application/octet-stream";
            public const string XML = ".xml";
            public const string EXE = ".exe";
            public const string EXE2 = ".exe2";
        }
    }
    #endregion
}
namespace SessionLimit.Model.DTOs.Web.User
{
    /// <summary>
    /// Binds each part of a user type change. UserIdList is typed as LimitationSearchDto entries
    /// rather than plain ids.
    /// </summary>
    public class UsersChangeTypeDto
    {
        public List<SessionLimit.Model.DTOs.Web.Policy.SessionProtection.LimitationSearchDto> UserIdList { get; set; }
        /// <summary>
        /// A non-nullable long, so it reads as 0 when no value is supplied.
        /// </summary>
        public long UserTypeScopeId { get; set; }
        /// <summary>
        /// Nullable, so a change can be sent without a policy.
        /// </summary>
        public long? PolicyId { get; set; }
    }
}
