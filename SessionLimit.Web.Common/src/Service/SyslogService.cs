/*
 * Sends one syslog message over UDP, plain TCP or TLS. Send and TestTcp each close earlier sockets
 * first, open a fresh connection through CreateConnection, use it and close it again, so the
 * socket fields live for one call only. GetFormattedMessage builds RFC 3164 or RFC 5424 text with
 * priority facility*8+level. Exceptions are logged through LogHelper and returned as a (success,
 * text) pair.
 */
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using System;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SessionLimit.Web.Common.Generic;

namespace SessionLimit.Web.Common.Service
{
	class SyslogService
	{
		readonly SyslogMessageItem messageItem;
		private UdpClient udpSocket = null;
		private TcpClient tcpSocket = null;
		private NetworkStream stream = null;
		private SslStream sslStream = null;

		public SyslogService(SyslogMessageItem messageItem)
		{
			this.messageItem = messageItem;
		}

		/// <summary>
		/// Accepts the certificate only when no SslPolicyErrors flag is set; a false result makes
		/// AuthenticateAsClient throw.
		/// </summary>
		public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Reports whether a TCP connection could be opened. In UDP mode it returns false, and the
		/// text is always empty.
		/// </summary>
		public (bool, string) TestTcp()
		{
			CloseConnection();
			CreateConnection();
			var res = false;
			if (messageItem.UseTcp)
			{
				res = tcpSocket?.Connected ?? false;
				CloseConnection();
			}
			return (res, string.Empty);
		}

		public (bool, string) Send()
		{
			if (string.IsNullOrEmpty(this.messageItem.Text))
			{
				return (false, string.Empty);
			}
			CloseConnection();
			var connection = CreateConnection();
			var res = true;
			// The formatted message goes out as UTF-8, with no length prefix or trailing newline.
			byte[] bytes = Encoding.UTF8.GetBytes(GetFormattedMessage(this.messageItem));
			if (this.messageItem.UseTcp)
			{
				res = tcpSocket?.Connected ?? false;
				try
				{
					if (this.messageItem.UseSsl)
					{
						sslStream.Write(bytes, 0, bytes.Length);
						sslStream.Flush();
					}
					else
					{
						this.stream.Write(bytes, 0, bytes.Length);
						this.stream.Flush();
					}
				}
				catch (Exception ex)
				{
					CloseConnection();
					LogHelper.Instance.Write(ex.ToString(), 7013, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);
					return (false, ex.Message);
				}
			}
			else
			{
				// A client that could not be created (e.g. unknown server name) reports its error.
				if (!connection.Item1)
				{
					return connection;
				}
				// The UdpClient already has a default remote host, so Send needs no endpoint. UDP
				// reports success without any delivery check.
				this.udpSocket.Send(bytes, bytes.Length);
			}
			CloseConnection();
			return (res, string.Empty);
		}

		private (bool, string) CreateConnection()
		{
			try
			{
				if (this.messageItem.UseTcp)
				{
					this.tcpSocket = new TcpClient(this.messageItem.Server, this.messageItem.Port);

					this.stream = this.tcpSocket.GetStream();
					// A 30-second linger lets Close wait for unsent data to be delivered before
					// the socket is released.
					tcpSocket.LingerState = new LingerOption(true, 30);
					if (this.messageItem.UseSsl)
					{
						// With leaveInnerStreamOpen set to false, closing sslStream also closes
						// the network stream. The certificate must match the server name passed to
						// AuthenticateAsClient.
						sslStream = new SslStream(this.stream, false, ValidateServerCertificate, null);
						sslStream.AuthenticateAsClient(this.messageItem.Server);
					}
				}
				else
				{
					this.udpSocket = new System.Net.Sockets.UdpClient(this.messageItem.Server, this.messageItem.Port);
				}
				return (true, string.Empty);
			}
			catch (Exception ex)
			{
				LogHelper.Instance.Write(ex.ToString(), 7014, true, null, MethodBase.GetCurrentMethod().DeclaringType.Name);

				return (false, ex.ToString());
			}
		}

		/// <summary>
		/// Closes only the objects for the current transport. The fields are not cleared, so closed
		/// objects stay referenced until the next connection replaces them.
		/// </summary>
		private void CloseConnection()
		{
			if (this.messageItem.UseTcp)
			{
				if (this.messageItem.UseSsl)
				{
					sslStream?.Close();
				}
				this.stream?.Close();
				this.tcpSocket?.Close();
			}
			else
			{
				this.udpSocket?.Close();
			}
		}

		private string GetFormattedMessage(SyslogMessageItem message)
		{
			// For example, facility 4 with level 2 gives 4*8+2 = 34, written as <34>.
			int pri = (int)message.Facility * 8 + (int)message.Level;
			SyslogMessageType syslogType = messageItem.MessageType;
			switch (syslogType)
			{
				case SyslogMessageType.Rfc3164:
					{
						// Days below 10 are padded with a space, so day 5 gives "Mar  5 14:03:09".
						var n = (message.EventTime.Day < 10) ? " " + message.EventTime.Day : message.EventTime.Day.ToString();
						// RFC 3164 wants the English month abbreviation whatever the server's culture.
						string ts = message.EventTime.ToString("MMM ", System.Globalization.CultureInfo.InvariantCulture) + n + message.EventTime.ToString(" HH:mm:ss");
						string messageContent = $"<{pri}>{ts} {Environment.MachineName}: {message.Text}";

						return messageContent;
					}
				case SyslogMessageType.Rfc5424:
					{
						// K writes the offset for local times, Z for UTC, and nothing for
						// unspecified kind.
						var timestamp = message.EventTime.ToString("yyyy-MM-ddTHH:mm:ss.ffffffK");

						var messageId = 1;
						var document = 1;
						// Fields are version 1, timestamp, host, app name, process id, message id 1,
						// "-" for no structured data, then the text.
						string messageContent = $"<{pri}>{document} {timestamp} {Environment.MachineName} SessionLimit {Process.GetCurrentProcess().Id} {messageId} {"-"} {message.Text}";

						return messageContent;
					}
				default:
					return string.Empty;
			}
		}
	}
}
