// Stand-in for the FastReport report engine (FastReport / FastReport.Web, not available here): only the types and
// members SessionLimit calls. A report loads the parameters of its .frx template, Prepare fills them, and the output
// is plain HTML of the report's name and parameter values (no data bands are run); the e-mail export sends that
// output through SMTP as an attachment.
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Export;
using Microsoft.AspNetCore.Html;

namespace FastReport
{
    /// <summary>
    /// Report keeps the template's parameters in a list; Prepare snapshots their values as strings,
    /// and ToHtml, which prepares on first use, is the one renderer behind both WebReport.Render
    /// and PDFExport, whose bytes EmailExport attaches to the mail.
    /// </summary>
    public class Report
    {
        private readonly List<Parameter> parameters = new();
        private List<(string Name, string DataType, string Value)> prepared;

        public string FileName { get; set; }
        public Data.Dictionary Dictionary { get; } = new();
        public List<PageBase> Pages { get; } = new();
        internal string ReportName { get; private set; }

        /// <summary>Reads the report name, pages and parameters (nested ones as "Parent.Child") of a .frx template.</summary>
        public void Load(Stream stream)
        {
            // A template may be saved gzip-compressed.
            if (stream.CanSeek)
            {
                var gzip = stream.ReadByte() == 0x1F && stream.ReadByte() == 0x8B;
                stream.Position = 0;
                if (gzip)
                    stream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
            }
            // Connections and data sources in the template are not read into Dictionary, which the
            // real Load fills from the file.
            var root = XDocument.Load(stream).Root;
            ReportName = (string)root.Attribute("ReportInfo.Name");
            Pages.Clear();
            parameters.Clear();
            prepared = null;
            foreach (var page in root.Elements("ReportPage"))
                Pages.Add(new ReportPage { Name = (string)page.Attribute("Name") });
            foreach (var p in root.Descendants("Parameter"))
            {
                var names = p.AncestorsAndSelf("Parameter").Reverse().Select(a => (string)a.Attribute("Name"));
                parameters.Add(new Parameter(string.Join(".", names), (string)p.Attribute("DataType") ?? "System.String"));
            }
        }

        public void SetParameterValue(string complexName, object value)
        {
            var parameter = parameters.FirstOrDefault(p => p.Name == complexName);
            if (parameter == null)
                parameters.Add(parameter = new Parameter(complexName, value?.GetType().FullName ?? "System.String"));
            parameter.Value = value;
        }

        /// <summary>Fills the report with the current parameter values; values set later show after the next Prepare.</summary>
        public bool Prepare()
        {
            prepared = parameters.Select(p => (p.Name, p.DataType, p.Value is null or DBNull ? "" : Convert.ToString(p.Value))).ToList();
            return true;
        }

        internal string ToHtml()
        {
            if (prepared == null)
                Prepare();
            var name = WebUtility.HtmlEncode(string.IsNullOrEmpty(ReportName) ? FileName : ReportName);
            var html = new StringBuilder($"<div class=\"fr-report\"><h1>{name}</h1>");
            html.Append("<table class=\"fr-parameters\"><tr><th>Parameter</th><th>Type</th><th>Value</th></tr>");
            foreach (var (pName, pType, pValue) in prepared)
                html.Append($"<tr><td>{WebUtility.HtmlEncode(pName)}</td><td>{WebUtility.HtmlEncode(pType)}</td><td>{WebUtility.HtmlEncode(pValue)}</td></tr>");
            html.Append("</table>");
            foreach (var page in Pages.OfType<ReportPage>().Where(p => p.Watermark.Enabled))
                html.Append($"<p class=\"fr-watermark\">{WebUtility.HtmlEncode(page.Watermark.Text)}</p>");
            return html.Append("</div>").ToString();
        }

        private class Parameter(string name, string dataType)
        {
            public string Name { get; } = name;
            public string DataType { get; } = dataType;
            public object Value { get; set; }
        }
    }

    public abstract class PageBase
    {
        public string Name { get; set; }
    }

    public class ReportPage : PageBase
    {
        public Watermark Watermark { get; } = new();
    }

    public class Watermark
    {
        public bool Enabled { get; set; }
        public string Text { get; set; }
    }
}

namespace FastReport.Data
{
    public class Dictionary
    {
        public List<DataConnectionBase> Connections { get; } = new();
    }

    public abstract class DataConnectionBase
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public string ConnectionString { get; set; }

        /// <summary>Reads no schema: the stand-in runs no data bands.</summary>
        public void CreateAllTables() { }
    }

    public class MsSqlDataConnection : DataConnectionBase { }
}

namespace FastReport.Utils
{
    public static class RegisteredObjects
    {
        /// <summary>Nothing to register: the stand-in knows its connection types.</summary>
        public static void AddConnection(Type connectionType) { }
    }
}

namespace FastReport.Export
{
    public abstract class ExportBase
    {
        internal abstract string FileExtension { get; }
        internal abstract string MediaType { get; }
        internal abstract void Export(Report report, Stream stream);
    }
}

namespace FastReport.Export.Pdf
{
    /// <summary>Chosen as the mail attachment; the stand-in has no PDF writer and gives the report's HTML page.</summary>
    public class PDFExport : ExportBase
    {
        internal override string FileExtension => ".html";
        internal override string MediaType => "text/html";

        internal override void Export(Report report, Stream stream)
        {
            var page = $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(report.FileName)}</title></head><body>{report.ToHtml()}</body></html>";
            stream.Write(Encoding.UTF8.GetBytes(page));
        }
    }
}

namespace FastReport.Export.Email
{
    public class EmailSettings
    {
        public string Host { get; set; }
        public int Port { get; set; } = 25;
        public bool EnableSSL { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Address { get; set; }
    }

    public class EmailExport
    {
        public EmailSettings Account { get; } = new();
        public string Address { get; set; }
        public string Subject { get; set; }
        public string MessageBody { get; set; }
        public string NameAttachmentFile { get; set; }
        public ExportBase Export { get; set; }

        /// <summary>Sends the report through the account's SMTP server, with the export's output attached.</summary>
        public void SendEmail(Report report)
        {
            using var message = new MailMessage { From = new MailAddress(Account.Address), Subject = Subject, Body = MessageBody };
            foreach (var to in Address.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                message.To.Add(to);
            if (Export != null)
            {
                var output = new MemoryStream();
                Export.Export(report, output);
                output.Position = 0;
                var name = string.IsNullOrEmpty(NameAttachmentFile) ? "report" : NameAttachmentFile;
                message.Attachments.Add(new Attachment(output, name + Export.FileExtension, Export.MediaType));
            }
            using var client = new SmtpClient(Account.Host, Account.Port) { EnableSsl = Account.EnableSSL };
            if (!string.IsNullOrEmpty(Account.UserName))
                client.Credentials = new NetworkCredential(Account.UserName, Account.Password);
            client.Send(message);
        }
    }
}

namespace FastReport.Web
{
    public class WebReport
    {
        public Report Report { get; set; } = new();
        /// <summary>
        /// None of these settings reach Render here, while the real WebReport uses them to draw its
        /// toolbar and export menu.
        /// </summary>
        public ToolbarSettings Toolbar { get; set; } = new();

        /// <summary>The report as an HTML fragment for a view: <c>@await ViewBag.WebReport.Render()</c>.</summary>
        public Task<HtmlString> Render() => Task.FromResult(new HtmlString(Report.ToHtml()));
    }

    public class ToolbarSettings
    {
        public System.Drawing.Color Color { get; set; }
        public bool Show { get; set; } = true;
        public bool ShowOnDialogPage { get; set; }
        public bool ShowBottomToolbar { get; set; }
        public bool ShowZoomButton { get; set; }
        public bool PrintInPdf { get; set; }
        public bool PrintInHtml { get; set; }
        public ContentPositions ContentPosition { get; set; }
        public IconColors IconColor { get; set; }
        public Positions Position { get; set; }
        public ExportMenuSettings Exports { get; set; }
    }

    public class ExportMenuSettings
    {
        public Exports ExportTypes { get; set; }
        public bool EnableSettings { get; set; }
    }

    public enum ContentPositions { Left, Center, Right }

    public enum IconColors { Black, White }

    public enum Positions { Top, Bottom }

    [Flags]
    public enum Exports { None = 0, Pdf = 1, Excel2007 = 2, Word2007 = 4 }
}
