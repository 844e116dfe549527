// Stand-in for National Instruments' VISA .NET API (NationalInstruments.VisaNS), which no package
// registry serves: only the members that src/MasterRemoteControlSCPIUSB.cs calls. A session is a TCP
// connection, and each message travels as a 4-byte little-endian length followed by its bytes, so
// IEEE 488.2 blocks pass byte for byte. No USB instrument exists on these machines: a USB resource
// is the host:port that the setting VISA_RESOURCES ("resource=host:port;...") gives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace NationalInstruments.VisaNS
{
	public class VisaException : Exception
	{
		public VisaException(string message, Exception inner = null) : base(message, inner)
		{
		}
	}

	public class ResourceManager
	{
		static readonly ResourceManager localManager = new ResourceManager();

		public static ResourceManager GetLocalManager()
		{
			return localManager;
		}

		/// <summary>
		/// VISA's expression syntax: '?' is any one character and '*' repeats the one before it.
		/// </summary>
		public string[] FindResources(string expression)
		{
			string pattern = "^" + string.Concat(expression.Select(c => c == '?' ? "." : c == '*' ? "*" : Regex.Escape(c.ToString()))) + "$";
			string[] found = UsbResources().Select(r => r.Key).Where(name => Regex.IsMatch(name, pattern, RegexOptions.IgnoreCase)).ToArray();
			if (found.Length == 0)
				throw new VisaException("No resource matches " + expression);
			return found;
		}

		/// <summary>
		/// Opens TCPIP[n]::host::port::SOCKET directly, and a USB resource at its VISA_RESOURCES address.
		/// </summary>
		public Session Open(string resourceName)
		{
			string[] parts = resourceName.Split("::");
			string address = null;
			if (parts.Length == 4 && parts[0].StartsWith("TCPIP", StringComparison.OrdinalIgnoreCase) && parts[3].Equals("SOCKET", StringComparison.OrdinalIgnoreCase))
				address = parts[1] + ":" + parts[2];
			else
				address = UsbResources().FirstOrDefault(r => r.Key.Equals(resourceName, StringComparison.OrdinalIgnoreCase)).Value;
			if (address == null)
				throw new VisaException("Resource not found: " + resourceName);

			int colon = address.LastIndexOf(':');
			try {
				return new MessageBasedSession(new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1))));
			} catch (Exception e) when (e is SocketException || e is FormatException || e is ArgumentException) {
				throw new VisaException("Cannot open " + resourceName, e);
			}
		}

		static IEnumerable<KeyValuePair<string, string>> UsbResources()
		{
			foreach (string pair in (Environment.GetEnvironmentVariable("VISA_RESOURCES") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)) {
				int equals = pair.IndexOf('=');
				if (equals > 0)
					yield return new KeyValuePair<string, string>(pair.Substring(0, equals).Trim(), pair.Substring(equals + 1).Trim());
			}
		}
	}

	public class Session
	{
	}

	public class MessageBasedSession : Session, IDisposable
	{
		readonly TcpClient client;
		byte[] unread = new byte[0];	// what a ReadByteArray left of the last message

		internal MessageBasedSession(TcpClient client)
		{
			this.client = client;
			Timeout = 2000;
		}

		/// <summary>
		/// Milliseconds a read waits for the unit before it throws VisaException.
		/// </summary>
		public int Timeout
		{
			get { return client.ReceiveTimeout; }
			set { client.ReceiveTimeout = value; }
		}

		public int DefaultBufferSize { get; set; } = 4096;

		public void Write(string command)
		{
			Write(Encoding.Latin1.GetBytes(command));
		}

		public string Query(string command)
		{
			return Encoding.Latin1.GetString(Query(Encoding.Latin1.GetBytes(command)));
		}

		public byte[] Query(byte[] command)
		{
			Write(command);
			return ReadByteArray(int.MaxValue);
		}

		/// <summary>
		/// Reads up to count bytes of the unit's next message; the rest waits for the next read,
		/// unless a command is written first: like an IEEE 488.2 device, the unit then drops it.
		/// </summary>
		public byte[] ReadByteArray(int count)
		{
			try {
				if (unread.Length == 0) {
					byte[] length = new byte[4];
					client.GetStream().ReadExactly(length);
					unread = new byte[BitConverter.ToInt32(length)];
					client.GetStream().ReadExactly(unread);
				}
			} catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) {
				throw new VisaException("Read failed: " + e.Message, e);
			}
			byte[] read = unread[..Math.Min(count, unread.Length)];
			unread = unread[read.Length..];
			return read;
		}

		public void Dispose()
		{
			client.Dispose();
		}

		void Write(byte[] message)
		{
			unread = new byte[0];
			try {
				client.GetStream().Write(BitConverter.GetBytes(message.Length).Concat(message).ToArray());
			} catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) {
				throw new VisaException("Write failed: " + e.Message, e);
			}
		}
	}
}
