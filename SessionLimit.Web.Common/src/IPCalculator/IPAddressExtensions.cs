/*
 * Converts IP addresses to integers and back: the big-endian address bytes are reversed into the
 * low-byte-first order that BitConverter and BigInteger read, then reversed again on the way out.
 */
using System;
using System.Net;
using System.Numerics;

namespace SessionLimit.Web.Common.IPCalculator
{
	static class IPAddressExtensions
	{
		public static uint ToUInt32(this IPAddress ipAddress)
		{
			byte[] bytes = ipAddress.GetAddressBytes();
			Array.Reverse(bytes);
			return BitConverter.ToUInt32(bytes, 0);
		}

		public static BigInteger ToBigInteger(this IPAddress ipAddress)
		{
			byte[] bytes = ipAddress.GetAddressBytes();
			Array.Reverse(bytes);
			Array.Resize(ref bytes, bytes.Length + 1);
			return new BigInteger(bytes);
		}

		public static IPAddress ToIPv4Address(this uint value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes);
			return new IPAddress(bytes);
		}

		public static IPAddress ToIPv6Address(this ref BigInteger value)
		{
			byte[] bytes = value.ToByteArray();
			Array.Resize(ref bytes, 16);
			Array.Reverse(bytes);
			return new IPAddress(bytes);
		}
	}
}
