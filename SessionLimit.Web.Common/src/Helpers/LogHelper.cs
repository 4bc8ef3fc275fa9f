namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// Provides functionality for writing log entries to the specified event source.
    /// Implements the Singleton pattern for centralized logging.
    /// </summary>
    public class LogHelper : Generic.Singleton<LogHelper>
    {
        /// <summary>
        /// Writes a log entry to the event log using the specified event source and exception ID
        /// in the background.
        /// </summary>
        /// <param name="log">The message to be logged.</param>
        /// <param name="exceptionId">The ID of the exception associated with the log entry.</param>
        /// <param name="isError">
        /// Indicates whether the log entry is an error. Default is true.
        /// If true, the log entry is logged as an error; otherwise, it is logged as information.
        /// </param>
        /// <param name="data">
        /// Additional data to be included in the log entry. Default is null.
        /// </param>
        /// <param name="methodName">The name of the method where the log is being called.</param>
        /// <param name="isWeb">
        /// Indicates whether the log entry is for a web application. Default is false.
        /// If true, the log entry is logged for a web application; otherwise, it is logged for agent application.
        /// </param>
        public void Write(string log, int exceptionId, bool isError = true, object data = null, string methodName = "", bool isWeb = false)
        {
            // Web and agent entries go to separate event sources in the Application log.
            string _eventSource = isWeb ? "SessionLimitWeb" : "SessionLimit";

            // Fire and forget: the caller never waits, and entries from quick successive calls may
            // land out of order.
            Task.Run(() =>
            {
                try
                {
                    // Creating an event source needs administrative rights; without them this
                    // throws and the entry is silently lost in the empty catch.
                    if (!EventLog.SourceExists(_eventSource))
                    {
                        EventLog.CreateEventSource(_eventSource, "Application");
                    }

                    EventLogEntryType eventType = isError ? EventLogEntryType.Error : EventLogEntryType.Information;
                    // Optional data is appended as JSON on a new line, then the method name on the
                    // last line.
                    log = log + (data != null ? Environment.NewLine + JsonHelper.Instance.SerializeObject(data, false) : string.Empty);
                    log = string.Concat(log, Environment.NewLine, "MethodName: ", methodName);

                    // Event IDs must fit in 0 to 65535; larger values throw and the entry is
                    // dropped.
                    EventLog.WriteEntry(_eventSource, log, eventType, exceptionId);
                }
                // Where there is no event log (not Windows), the entry goes to the console instead.
                catch { Console.WriteLine($"{_eventSource} [{exceptionId}] {log}"); }
            });
        }
    }
}
