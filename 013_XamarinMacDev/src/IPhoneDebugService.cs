/*
 * Talks to the device's debug server, using GDB remote serial protocol packets over a native
 * socket descriptor. It can launch, attach to, kill and detach from apps. For lldb sessions, the
 * debug server service is started on the device, and a loopback TCP port is bridged to it by two
 * pumping threads. An lldb command script that connects to that port is written to a new temp
 * file, and the user is told to run it. The returned tasks complete when the port bridge ends.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using Foundation;

using Xamarin.Utils;

namespace Xamarin.MacDev {
	public class IPhoneDebugService
	{
		/// <summary>
		/// Native socket descriptor of the device service. It is read and written directly with
		/// libSystem send and recv, and shared by every packet method and the bridge threads.
		/// </summary>
		protected int fd;
		const string libSystemLibrary = "/usr/lib/libSystem.dylib";
		const int EINTR = 4;

		[DllImport (libSystemLibrary, EntryPoint = "send", CharSet = CharSet.Ansi)]
		static extern int send (int fd, string buffer, int len, int flags);
		
		[DllImport (libSystemLibrary, EntryPoint = "send", SetLastError = true)]
		static extern int send (int fd, byte[] buffer, int len, int flags);
		
		[DllImport (libSystemLibrary, EntryPoint = "recv")]
		static unsafe extern int recv (int socket, byte *buffer, int length, int flags);
		
		[DllImport (libSystemLibrary, EntryPoint = "recv")]
		static extern int recv (int socket, byte[] buffer, int length, int flags);
		
		// Connect to a service inside the phone
		public IPhoneDebugService (IPhoneDevice d) : this (d.StartService ("com.apple.debugserver"))
		{
		}
		
		public IPhoneDebugService (int fd)
		{
			this.fd = fd;
		}


		/// <summary>
		/// The work runs on a thread-pool thread. The device session is started and the debug
		/// server service opened before the bridge is set up. The device path of the installed app
		/// is then looked up by bundle identifier, so the app must already be installed.
		/// </summary>
		public static Task RunWithLldbAsync (IPhoneDevice device, AppBundle bundle, string [] arguments)
		{
			var tcs = new TaskCompletionSource<bool> ();
			ThreadPool.QueueUserWorkItem (async v => {
				var isWatchApp = false;
				
				device.StartSession ();
				var srv = new IPhoneDebugService (device);
				int port;
				var forwardTask = srv.ForwardToLocalPort (out port);
				var applications = device.LookupApplications ();
				var application = (NSDictionary) applications [isWatchApp ? bundle.WatchOSAppBundle.BundleIdentifier : bundle.BundleIdentifier];
				var devicePath = application ["Path"];

				var cmds = new StringBuilder ();
				cmds.AppendFormat ("script mtouch_device_app=\"{0}\"\n", devicePath);
				cmds.AppendFormat ("script mtouch_connect_url=\"connect://127.0.0.1:{0}\"\n", port);
				cmds.AppendFormat ("platform select remote-{0}\n", isWatchApp ? "watchos" : "ios");
				cmds.AppendFormat ("target create \"{0}\"\n", Path.GetFullPath (isWatchApp ? bundle.WatchOSAppBundle.WatchOSExtensionAppBundle.ExecutablePath : bundle.ExecutablePath));
				cmds.AppendFormat ("script x=lldb.target.modules\n");
				cmds.AppendFormat ("script lldb.target.modules[0].SetPlatformFileSpec(lldb.SBFileSpec(mtouch_device_app))\n");
				cmds.AppendFormat ("script error=lldb.SBError()\n");
				cmds.AppendFormat ("script lldb.target.Launch(lldb.SBLaunchInfo(None),error)\n");
				cmds.AppendFormat ("script lldb.target.ConnectRemote(lldb.target.GetDebugger().GetListener(),mtouch_connect_url,None,error)\n");
				if (arguments != null && arguments.Length > 0) {
					cmds.Append ("settings set -- target.run-args");
					for (int i = 0; i < arguments.Length; i++) {
						cmds.Append (" ");
						// Each argument has backslashes and double quotes escaped, and it is
						// wrapped in quotes if it contains a space. For example, a"b c becomes
						// "a\"b c".
						var arg = arguments [i].Replace ("\\", "\\\\").Replace ("\"", "\\\"");
						bool quote = arg.IndexOf (' ') >= 0;
						if (quote)
							cmds.Append ('"');
						cmds.Append (arg);
						if (quote)
							cmds.Append ('"');
					}
					cmds.AppendLine ();
				}
				// Each session writes its script to a new temporary file.
				var fn = Path.GetTempFileName ();
				File.WriteAllText (fn, cmds.ToString ());
				Console.WriteLine ($"You must now execute:\nlldb -s " + fn);
				// The task stays pending until one direction of the bridge stops, which happens
				// when lldb or the device closes its end.
				await forwardTask;
				tcs.SetResult (true);
			});
			return tcs.Task;
		}

		/// <summary>
		/// Builds the same lldb preparation script as RunWithLldbAsync, without run arguments. It
		/// ends with an attach to the given pid, and the isWatchApp flag chooses the watch bundle
		/// and the remote-watchos platform.
		/// </summary>
		public static Task AttachWithLldbAsync (IPhoneDevice device, AppBundle bundle, int pid, bool isWatchApp)
		{
			var tcs = new TaskCompletionSource<bool> ();
			Console.WriteLine ("Preparing debug server on device.");
			ThreadPool.QueueUserWorkItem (async v => {
				device.StartSession ();
				var srv = new IPhoneDebugService (device);
				int port;
				var forwardTask = srv.ForwardToLocalPort (out port);
				var applications = device.LookupApplications ();
				var application = (NSDictionary) applications [isWatchApp ? bundle.WatchOSAppBundle.BundleIdentifier : bundle.BundleIdentifier];
				var devicePath = application ["Path"];

				var cmds = new StringBuilder ();
				cmds.AppendFormat ("script mtouch_device_app=\"{0}\"\n", devicePath);
				cmds.AppendFormat ("script mtouch_connect_url=\"connect://127.0.0.1:{0}\"\n", port);
				cmds.AppendFormat ("platform select remote-{0}\n", isWatchApp ? "watchos" : "ios");
				cmds.AppendFormat ("target create \"{0}\"\n", Path.GetFullPath (isWatchApp ? bundle.WatchOSAppBundle.WatchOSExtensionAppBundle.ExecutablePath : bundle.ExecutablePath));
				cmds.AppendFormat ("script x=lldb.target.modules\n");
				cmds.AppendFormat ("script lldb.target.modules[0].SetPlatformFileSpec(lldb.SBFileSpec(mtouch_device_app))\n");
				cmds.AppendFormat ("script error=lldb.SBError()\n");
				cmds.AppendFormat ("script lldb.target.Launch(lldb.SBLaunchInfo(None),error)\n");
				cmds.AppendFormat ("script lldb.target.ConnectRemote(lldb.target.GetDebugger().GetListener(),mtouch_connect_url,None,error)\n");
				cmds.AppendFormat ("attach {0}\n", pid);

				var fn = Path.GetTempFileName ();
				File.WriteAllText (fn, cmds.ToString ());
				Console.WriteLine ($"You must now execute:\nlldb -s " + fn);
				await forwardTask;
				tcs.SetResult (true);
			});
			return tcs.Task;
		}

		/// <summary>
		/// Bridges the first loopback connection to fd in both directions. The returned task
		/// completes as soon as either pumping thread exits, normally or by exception. Both threads
		/// are background threads, so they do not keep the process alive.
		/// </summary>
		Task ForwardToLocalPort (out int port)
		{
			var tcs = new TaskCompletionSource<bool> ();
			var socket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// Port 0 makes the OS choose a free port. Binding assigns that port at once, so it can
			// be read before any client connects.
			socket.Bind (new IPEndPoint (IPAddress.Loopback, 0));
			socket.Listen (10);
			var acceptedEvent = new ManualResetEvent (false);
			Socket acceptedSocket = null;
			int pumps = 2;
			Thread hostToDevice = new Thread (() => {
				try {
					acceptedSocket = socket.Accept ();
					acceptedEvent.Set ();

					var bytes = new byte [4096];
					int len;
					while ((len = acceptedSocket.Receive (bytes)) > 0) {
						var o = 0;
						while (o < len) {
							if (o > 0) {
								Array.Copy (bytes, o, bytes, 0, len - o);
								len -= o;
								o = 0;
							}
							var sent = send (fd, bytes, len, 0);
							if (sent == -1) {
								if (Marshal.GetLastWin32Error () != EINTR)
									return;
								Console.WriteLine ("Interrupted. Trying to send again.");
							} else
								o += sent;
						}
					}
				} finally {
					tcs.TrySetResult (true);
					socket.Close ();
					if (Interlocked.Decrement (ref pumps) == 0) {
						acceptedSocket?.Close ();
						acceptedEvent.Close ();
					}
				}
			}) { IsBackground = true };
			hostToDevice.Start ();

			Thread deviceToHost = new Thread (() => {
				try {
					var bytes = new byte [4096];
					// This thread blocks until the other thread has accepted a client, so
					// acceptedSocket is set before it is used.
					acceptedEvent.WaitOne (); // acceptedSocket is actually set
					int len;
					while ((len = recv (fd, bytes, bytes.Length, 0)) > 0) {
						var sent = 0;
						while (sent < len) {
							var currentlySent = acceptedSocket.Send (bytes, sent, len - sent, SocketFlags.None);
							sent += currentlySent;
						}
					}
				} finally {
					tcs.TrySetResult (true);
					if (Interlocked.Decrement (ref pumps) == 0) {
						acceptedSocket?.Close ();
						acceptedEvent.Close ();
					}
				}
			}) { IsBackground = true };
			deviceToHost.Start ();

			port = ((IPEndPoint) socket.LocalEndPoint).Port;
			return tcs.Task;
		}


		/// <summary>
		/// Sends the 'A' packet, in which each argument appears as hex-length,index,hex-text. For
		/// example, argv {"ab"} gives A4,0,6162. A second packet, qLaunchSuccess, then confirms the
		/// launch. A locked device is reported as ELocked and gets its own error.
		/// </summary>
		public void StartSession (params string [] argv)
		{
			var sb = new StringBuilder ();
			sb.Append ('A');
			for (int i = 0; i < argv.Length; i++) {
				if (i != 0)
					sb.Append (',');
				var os = HexEncode (argv [i]);
				sb.AppendFormat ("{0},{1},{2}", os.Length, i, os);
			}
				
			Console.WriteLine ("Launching {0}", String.Join (" ", argv));
			string result;
			if ((result = SendCommand (sb.ToString ())) != "OK")
				throw new HostingException (1101, String.Format ("Could not start app: {0}", result));
			if ((result = SendCommand ("qLaunchSuccess")) != "OK"){
				if (result == "ELocked") {
					throw new HostingException (1109, "Application failed to launch because the device is locked. Please unlock the device and try again.");
				}
				throw new HostingException (1107, String.Format ("Application failed to launch: {0}", result));
			}
		}
		
		public void Kill (int pid)
		{
			string result;

			// The pid is sent in hexadecimal, so pid 255 gives vAttach;ff. An empty reply or one
			// starting with E means the attach failed.
			result = SendCommand ("vAttach;" + pid.ToString ("x"));
			if (String.IsNullOrEmpty (result) || result.StartsWith ("E", StringComparison.Ordinal))
				throw new HostingException (1102, "Could not attach to the app (to kill it): {0}", result);
			// The kill packet is sent without reading a reply.
			result = SendCommand ("k", false);
		}
		
		public void Detach ()
		{
			if (SendCommand ("D") != "OK")
				throw new HostingException (1103, "Could not detach");
		}
		
		/// <summary>
		/// Frames the command as $command#checksum, where the checksum is the sum of the characters
		/// mod 256 in two hex digits. For example, "D" gives 68 = 0x44, so the packet is $D#44.
		/// When process_response is false, an empty string is returned right after sending.
		/// </summary>
		unsafe string SendCommand (string command, bool process_response = true)
		{
			int sum = 0;
			for (int i = 0; i < command.Length; i++)
				sum += command [i];
			sum &= 0xff;

			// Send command
			string packet = "$" + command + "#" + sum.ToString ("x2");
			if (send (fd, packet, packet.Length, 0) != packet.Length)
				throw new HostingException (1104, "Failed to send packet: {0}", packet);
			if (!process_response)
				return String.Empty;

			// Receive response
			var bytes = new byte [30];

			int read;
			var result = new StringBuilder ();
			
			// read until we get an ACK.
			fixed (byte *p = &bytes [0]) {
				// The first single byte, the acknowledgement, is consumed and dropped before the
				// reply is read.
				if (recv (fd, p, 1, 0) == 0)
					throw new HostingException (1105, "Connection closed before a response was received");
			}
			
			// The reply is read in 30-byte chunks until a read returns fewer bytes, so a reply
			// that exactly fills the last chunk causes one more read.
			do {
				fixed (byte *p = &bytes [0]) {
					while ((read = recv (fd, p, bytes.Length, 0)) == 0){
						if (result.Length > 0)
							break;
						Thread.Yield ();
					}
				}
				if (read > 0)
					result.Append (Encoding.UTF8.GetString (bytes, 0, read));
			} while (read == bytes.Length);
			if (result.Length == 0 || result [0] != '$')
				throw new HostingException (1105, "Unexpected response type");
			var resultStr = result.ToString ();

			string response = null;
			// The payload between the leading $ and the first # is returned. It is null when no #
			// follows the $.
			var pos = resultStr.IndexOf ('#');
			if (pos > 0)
				response = resultStr.Substring (1, pos - 1);
			
			// Send ack
			send (fd, "+", 1, 0);
					
			return response;
		}

		/// <summary>
		/// Each UTF-8 byte is written as two lowercase hex digits. For example, "ab"
		/// gives "6162".
		/// </summary>
		string HexEncode (string str)
		{
			var sb = new StringBuilder (str.Length * 2);
			var buffer = str;
			
			foreach (byte b in Encoding.UTF8.GetBytes (buffer))
				sb.Append (b.ToString ("x2"));
			
			return sb.ToString ();
		}
	}
}
