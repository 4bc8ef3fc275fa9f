/*
 * Bundles what one syslog send needs: the server and port, transport flags, the facility and level
 * that form the priority, the text, the format and the event time. The constructor only copies its
 * arguments, and SyslogService reads them. UseSsl only has an effect when UseTcp is set.
 */
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Service;
using System;

namespace SessionLimit.Web.Common.Items
{
	public class SyslogMessageItem
	{
		public string Server { get; set; }

		public int Port { get; set; }

		public SyslogFacilityEnum Facility { get; set; }

		public SyslogLevelEnum Level { get; set; }

		public string Text { get; set; }

		public bool UseTcp { get; set; }

		public bool UseSsl { get; set; }

		public SyslogMessageType MessageType { get; set; }

		public DateTime EventTime { get; set; }

		public SyslogMessageItem(string server, int port, SyslogFacilityEnum facility, SyslogLevelEnum level, string text, bool useTcp , bool useSsl, SyslogMessageType messageType, DateTime eventTime)
		{
			this.Server = server;
			this.Port = port;
			this.Facility = facility;
			this.Level = level;
			this.Text = text;
			this.UseTcp = useTcp;
			this.UseSsl = useSsl;
			this.MessageType = messageType;
			this.EventTime = eventTime;
		}
	}
}
