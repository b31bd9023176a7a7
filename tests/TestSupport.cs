/*
 * Shared test helpers: request and response DTOs, settings text made by editing src/3GPSMDK.ini,
 * and a runner that configures MdkContext and runs code on its own thread. There is also a raw TCP
 * listener that replays fixed HTTP replies. Tests combine them as Mdk.Execute(Mdk.IniAt(port,
 * changes), request), which writes the settings to a temp file, configures, sends and casts the
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using jp.norvazo.tercerog.mdk;
using jp.norvazo.tercerog.mdk.dto;
using Xunit;

// MdkContext holds one settings path for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tgMdk.Tests
{
	public class CardRequestDto : MdkDtoBase
	{
		/// <summary>
		/// Held in fields so one DTO type can use any service type and command; the defaults give
		/// card and Authorize.
		/// </summary>
		private readonly string type, command;
		public CardRequestDto(string type = "card", string command = "Authorize") { this.type = type; this.command = command; }
		public override string ServiceType { get { return type; } }
		public override string ServiceCommand { get { return command; } }
		public string OrderId { get; set; }
		public string Amount { get; set; }
		public string CardNumber { get; set; }
	}

	/// <summary>
	/// The name is CardRequestDto with ResponseDto in place of RequestDto, which is how Transaction
	/// finds this type for the reply.
	/// </summary>
	public class CardResponseDto
	{
		public string Mstatus { get; set; }
		public string VResultCode { get; set; }
		public string MerrMsg { get; set; }
		public string ResultXml { get; set; }
		public string OrderId { get; set; }
	}

	internal static class Mdk
	{
		/// <summary>
		/// Computed once, when Mdk is first used; the settings file, the gateway script and
		/// tests/data are all located from it.
		/// </summary>
		public static readonly string Root = FindRoot();

		private static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binaries' folder until a folder holds the settings file named
			// by MerchantConfig.ini_3GPSMDK under src. TrimEnd stops a trailing '/' from making
			// GetDirectoryName return the same folder. If no ancestor has the file,
			// GetDirectoryName of the root gives null and Path.Combine throws.
			while (!File.Exists(Path.Combine(dir, "src", MerchantConfig.ini_3GPSMDK)))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}

		/// <summary>src/3GPSMDK.ini with each "KEY=value" set and each bare "KEY" removed.</summary>
		public static string Ini(params string[] changes)
		{
			List<string> lines = File.ReadAllLines(Path.Combine(Root, "src", MerchantConfig.ini_3GPSMDK)).ToList();
			foreach (string change in changes)
			{
				// The key is the text before the first '=', or the whole change when it is bare.
				// Every line starting with "KEY=" is dropped, and a pair, if given, is appended
				// last. For example, "CONNECTION_TIMEOUT=12" replaces the old CONNECTION_TIMEOUT
				// line.
				string key = change.Split('=')[0];
				lines.RemoveAll(l => l.StartsWith(key + "="));
				if (change.Contains("=")) lines.Add(change);
			}
			// Lines are joined with "\n" whatever line endings the file had.
			return string.Join("\n", lines);
		}

		/// <summary>Ini with HOST_URL at the given port on this machine, then the changes.</summary>
		public static string IniAt(int port, params string[] changes)
		{
			// HOST_URL is applied first, so a later change that names HOST_URL overrides it.
			return Ini(new[] { "HOST_URL=http://127.0.0.1:" + port }.Concat(changes).ToArray());
		}

		/// <summary>Runs f on a new thread, whose settings are read from iniText.</summary>
		public static T With<T>(string iniText, Func<T> f)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, iniText);
			T result = default(T);
			Exception error = null;
			// Configure and f run on the same new thread. Any exception is stored there, then
			// rethrown on the caller with its original stack trace, so Assert.Throws and test
			// failures work as usual.
			Thread thread = new Thread(() =>
			{
				try { MdkContext.Configure(new FileInfo(path)); result = f(); }
				catch (Exception e) { error = e; }
			});
			thread.Start();
			thread.Join();
			// Runs whether or not f failed, because every error is caught inside the thread.
			File.Delete(path);
			if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
			return result;
		}

		public static CardResponseDto Execute(string iniText, CardRequestDto request)
		{
			return With(iniText, () => (CardResponseDto)new Transaction().Execute(request));
		}

		public static int FreePort()
		{
			// Port 0 makes the system choose a free loopback port. The listener stops at once, so
			// nothing is listening there afterwards.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}
	}

	/// <summary>
	/// Takes one connection on a free port and answers each request read on it with the next raw
	/// reply, then closes; the request lines are kept.
	/// </summary>
	internal sealed class Listener : IDisposable
	{
		/// <summary>
		/// Bound to port 0 so each Listener gets its own port, which is read back into Port once
		/// the listener has started.
		/// </summary>
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		public readonly List<string> Requests = new List<string>();
		public readonly int Port;

		public Listener(params string[] replies)
		{
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// Accepting happens on a background thread, so the constructor returns at once and the
			// thread cannot keep the process alive. Every exception is swallowed, including the
			// one raised when Dispose stops the listener before a client connects.
			new Thread(() =>
			{
				try
				{
					using (TcpClient client = listener.AcceptTcpClient())
					using (NetworkStream stream = client.GetStream())
					{
						foreach (string reply in replies)
						{
							// Reads one byte at a time up to the blank line that ends the headers;
							// one reply is sent per request read on the same connection.
							string head = "";
							while (!head.EndsWith("\r\n\r\n")) head += (char)stream.ReadByte();
							// Matches only a header spelled exactly "Content-length:", and 15 is
							// the length of that prefix. The body is then skipped byte by byte;
							// with no such header, nothing is skipped.
							string length = head.Split('\n').Where(h => h.StartsWith("Content-length:")).Select(h => h.Substring(15).Trim()).FirstOrDefault();
							for (int n = length == null ? 0 : int.Parse(length); n > 0; n--) stream.ReadByte();
							// Only the request line is kept, such as "POST
							// /payment/v1/Authorize/card HTTP/1.0"; the lock guards the list the
							// test reads.
							lock (Requests) Requests.Add(head.Split('\r')[0]);
							byte[] data = Encoding.UTF8.GetBytes(reply);
							// The reply text is sent unchanged; the connection closes only after
							// the last reply.
							stream.Write(data, 0, data.Length);
						}
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// A 200 reply with a JSON body and no Content-Length header.
		/// </summary>
		public static string Ok(string json) { return "HTTP/1.0 200 OK\r\nContent-Type: application/json\r\n\r\n" + json; }

		/// <summary>
		/// Stops accepting new connections; a connection already accepted stays with the background
		/// thread.
		/// </summary>
		public void Dispose() { listener.Stop(); }
	}
}
