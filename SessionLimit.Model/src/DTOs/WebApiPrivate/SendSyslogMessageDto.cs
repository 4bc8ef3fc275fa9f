/*
 * Fields for a syslog message, with a text form that lists only the values that are set.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public record SendSyslogMessageDto
    {
        public string? SamAccountName { get; set; }
        public string? LogonType { get; set; }
        public string? ComputerName { get; set; }
        public string? IpAddress { get; set; }
        public string? ScopeId { get; set; }

        /// <summary>
        /// Replaces the record's generated ToString. It reads each public property by reflection,
        /// drops the null ones, and joins the rest as "Name: value" pairs separated by commas, in
        /// the order reflection returns them. For example, only SamAccountName "bob" set gives
        /// "SamAccountName: bob". An empty string is not null, so it still prints as "Name: ".
        /// </summary>
        public override string ToString()
        {
            var properties = GetType()
                .GetProperties()
                .Where(p => p.GetValue(this) != null)
                .Select(p => $"{p.Name}: {p.GetValue(this)}");

            return string.Join(", ", properties);
        }
    }
}
