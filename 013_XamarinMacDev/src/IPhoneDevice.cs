/*
 * Wraps one native MobileDevice handle for a USB-attached device and exposes its identity, OS,
 * architecture and capabilities. LoadProperties fills these values by calling TryGetValues over
 * and over until every read succeeds and an architecture is known. Connect records the connection
 * ID that ConnectionID, UsbMuxConnect and the stream-connecting thread depend on, and Disconnect
 * clears it. Services start straight from the device handle. Application lists, unlock checks, the
 * instruments server and disk image mounting go through a DTDK connection and token that
 * ConnectToken creates lazily, off the main thread. A watch hands the container role to its
 * Companion device.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;

using Foundation;
using ObjCRuntime;

namespace Xamarin.MacDev
{
	public class IPhoneDevice : IMobileDevice
	{
		private string model;
		private string osVersion;
		private string buildVersion;
		private string name;
		private string udid;
		private IPhoneDeviceCapabilities capabilities;
		private IPhoneArchitecture architecture;
		private IPhoneArchitecture supported;
		private IPhoneSdkVersion version;
		private AppleDeviceFamily family;
		internal DTDKRemoteDeviceConnection Connection {
			get;
			private set;
		}
		internal DTDKRemoteDeviceToken Token {
			get;
			private set;
		}
		/// <summary>
		/// Native device handle passed to every MobileDevice call in this class; AMDevice returns
		/// it unchanged.
		/// </summary>
		readonly IntPtr device;
		/// <summary>
		/// Null means not connected. The instance Connect sets it only after connecting and
		/// validating pairing, and Disconnect clears it; IsConnected and ConnectionID read nothing
		/// else.
		/// </summary>
		private uint? connectionID;
		/// <summary>
		/// Assigned only from the result of the static Connect inside the instance Connect, so it
		/// reflects the latest connection attempt.
		/// </summary>
		private bool isValid;

		/// <summary>
		/// Set once a mount succeeds, so later MountDeveloperDiskImageAsync calls return at once;
		/// nothing here resets it.
		/// </summary>
		bool developer_disk_mounted = false;

		#region IPhone/iPod Device Values

		/// <summary>
		/// Fixed capability masks that GetDeviceCapabilities and the fallback in TryGetValues pick
		/// per model; the values are used exactly as written.
		/// </summary>
		const IPhoneDeviceCapabilities IPhoneCapabilities = (IPhoneDeviceCapabilities)40996867;
		const IPhoneDeviceCapabilities IPhone3GCapabilities = (IPhoneDeviceCapabilities)41521667;
		const IPhoneDeviceCapabilities IPhone3GSCapabilities = (IPhoneDeviceCapabilities)50049815;
		const IPhoneDeviceCapabilities IPhone4Capabilities = (IPhoneDeviceCapabilities)50051031;
		const IPhoneDeviceCapabilities IPhone4SCapabilities = (IPhoneDeviceCapabilities)50053111;
		const IPhoneDeviceCapabilities IPhone5Capabilities = (IPhoneDeviceCapabilities)66830327;
		const IPhoneDeviceCapabilities IPhone5SCapabilities = (IPhoneDeviceCapabilities)67108863;

		const IPhoneDeviceCapabilities IPadCapabilities = (IPhoneDeviceCapabilities)34320647;
		const IPhoneDeviceCapabilities IPad2Capabilities = (IPhoneDeviceCapabilities)44807559;
		const IPhoneDeviceCapabilities IPad3Capabilities = (IPhoneDeviceCapabilities)44807607;
		const IPhoneDeviceCapabilities IPad4Capabilities = (IPhoneDeviceCapabilities)45069759;

		const IPhoneDeviceCapabilities IPodCapabilities = (IPhoneDeviceCapabilities)33624067;
		const IPhoneDeviceCapabilities IPod2Capabilities = (IPhoneDeviceCapabilities)34181379;
		const IPhoneDeviceCapabilities IPod3Capabilities = (IPhoneDeviceCapabilities)34312455;
		const IPhoneDeviceCapabilities IPod4Capabilities = (IPhoneDeviceCapabilities)44799367;
		const IPhoneDeviceCapabilities IPod5Capabilities = (IPhoneDeviceCapabilities)44801527;
		const IPhoneDeviceCapabilities IPod6Capabilities = (IPhoneDeviceCapabilities)45080063;

		#endregion

		internal IPhoneDevice (IntPtr device)
		{
			this.device = device;
		}

		#region Properties
		public bool IsSimulator {
			get { return false; }
		}

		public bool IsValid {
			get { return isValid; }
		}

		public IPhoneArchitecture Architecture {
			get { return architecture;  }
		}

		public IPhoneArchitecture SupportedArchitectures {
			get { return supported; }
		}

		public IPhoneDeviceCapabilities Capabilities {
			get { return capabilities; }
		}

		public string Udid {
			get { return udid; }
		}

		public string Name {
			get { return name; }
		}

		public IPhoneSdkVersion OSVersion {
			get { return version; }
		}

		public string OSVersionString {
			get { return osVersion; }
		}

		public string BuildVersion {
			get { return buildVersion; }
		}

		public string CompanionUdid { get; private set; }

		public IPhoneDevice Companion { get; internal set; }

		public IPhoneInterfaceType InterfaceType { get; private set; }

		public AppleDeviceFamily DeviceFamily {
			get { return family; }
		}

		public string Model {
			get { return model; }
		}

		public IntPtr AMDevice {
			get { return device; }
		}

		public uint ConnectionID {
			get {
				// Fails fast before a successful Connect or after Disconnect, so UsbMuxConnect and
				// the stream worker stop here instead of calling the native layer with a bogus ID.
				if (!connectionID.HasValue) throw new Exception ("Not connected");
				return connectionID.Value;
			}
		}

		public bool IsConnected {
			get {
				return connectionID.HasValue;
			}
		}

		#endregion

		public bool SupportsFeature (string feature)
		{
			return true;
		}

		#region Initialisation

		/// <summary>
		/// Strips the family prefix from the model string, splits the rest on commas and switches
		/// on the first number. For "iPhone5,3", "5,3" becomes ["5","3"], which gives ARMv7s and
		/// the iPhone 5 mask. Unlisted numbers fall to each default branch, the newest
		/// architecture. A model with no known prefix leaves architecture at None, so TryGetValues
		/// then reports false.
		/// </summary>
		void GetDeviceCapabilities ()
		{
			if (model.StartsWith ("iPhone", StringComparison.Ordinal)) {
				string modelConfig = model.Substring ("iPhone".Length);
				string[] modelConfigs = modelConfig.Split (new [] { ',' });
				switch (modelConfigs[0]) {
				case "1":
					architecture = IPhoneArchitecture.ARMv6;
					// Only minor number 2 gets the 3G mask; any other iPhone1 minor gets the
					// first-generation mask.
					if (modelConfigs[1] == "2") capabilities = IPhone3GCapabilities;
					else capabilities = IPhoneCapabilities;
					break;
				case "2":
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = IPhone3GSCapabilities;
					break;
				case "3":
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = IPhone4Capabilities;
					break;
				case "4":
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = IPhone4SCapabilities;
					break;
				case "5":
					architecture = IPhoneArchitecture.ARMv7s;
					capabilities = IPhone5Capabilities;
					break;
				case "6":
				case "7":
				case "8":
				case "9":
				default:
					architecture = IPhoneArchitecture.ARM64;
					capabilities = IPhone5SCapabilities;
					break;
				}
			} else if (model.StartsWith ("iPad", StringComparison.Ordinal)) {
				string modelConfig = model.Substring ("iPad".Length);
				string[] modelConfigs = modelConfig.Split (new [] { ',' });
				switch (modelConfigs[0]) {
				case "1":
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = (IPhoneDeviceCapabilities)IPadCapabilities;
					break;
				case "2":
					architecture = IPhoneArchitecture.ARMv7;
					// Minors 1 to 4 get the iPad 2 mask. Any other minor, for example "iPad2,5",
					// gets the iPad 3 mask while the architecture stays ARMv7.
					switch (modelConfigs[1]) {
					case "1":
					case "2":
					case "3":
					case "4":
						capabilities = (IPhoneDeviceCapabilities)IPad2Capabilities;
						break;
					default:
						capabilities = (IPhoneDeviceCapabilities)IPad3Capabilities;
						break;
					}
					break;
				case "3":
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = (IPhoneDeviceCapabilities)IPad3Capabilities;
					break;
				case "4":
				case "5":
				case "6":
				default:
					architecture = IPhoneArchitecture.ARM64;
					capabilities = (IPhoneDeviceCapabilities)IPad4Capabilities;
					break;
				}
			} else if (model.StartsWith ("iPod", StringComparison.Ordinal)) {
				string modelConfig = model.Substring ("iPod".Length);
				string[] modelConfigs = modelConfig.Split (new[] { ',' });
				switch (modelConfigs[0]) {
				case "1":
					architecture = IPhoneArchitecture.ARMv6;
					capabilities = (IPhoneDeviceCapabilities)IPodCapabilities;
					break;
				case "2":
					architecture = IPhoneArchitecture.ARMv6;
					capabilities = (IPhoneDeviceCapabilities)IPod2Capabilities;
					break;
				case "3":
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = (IPhoneDeviceCapabilities)IPod3Capabilities;
					break;
				case "4":
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = (IPhoneDeviceCapabilities)IPod4Capabilities;
					break;
				case "5":
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = (IPhoneDeviceCapabilities)IPod5Capabilities;
					break;
				case "7":
				default:
					architecture = IPhoneArchitecture.ARM64;
					capabilities = (IPhoneDeviceCapabilities)IPod6Capabilities;
					break;
				}
			} else if (model.StartsWith ("Watch", StringComparison.Ordinal)) {
				string modelConfig = model.Substring ("Watch".Length);
				string[] modelConfigs = modelConfig.Split (new[] { ',' });
				switch (modelConfigs[0]) {
				// Both watch branches give ARMv7k with no capabilities, so the major number does
				// not change the result.
				case "1":
					architecture = IPhoneArchitecture.ARMv7k;
					capabilities = IPhoneDeviceCapabilities.None;
					break;
				case "2":
				default:
					architecture = IPhoneArchitecture.ARMv7k;
					capabilities = IPhoneDeviceCapabilities.None;
					break;
				}
			} else if (model.StartsWith ("AppleTV", StringComparison.Ordinal)) {
				string modelConfig = model.Substring ("AppleTV".Length);
				string[] modelConfigs = modelConfig.Split (new[] { ',' });
				switch (modelConfigs[0]) {
				case "1":
					architecture = IPhoneArchitecture.i386;
					capabilities = IPhoneDeviceCapabilities.None;
					break;
				case "2":
				case "3":
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = IPhoneDeviceCapabilities.ARMv7;
					break;
				case "5":
				default:
					architecture = IPhoneArchitecture.ARM64;
					capabilities = IPhoneDeviceCapabilities.ARM64;
					break;
				}
			} else {
				architecture = IPhoneArchitecture.None;
				capabilities = IPhoneDeviceCapabilities.None;
			}
		}

		/// <summary>
		/// Widens the native architecture into the set of architectures the device can run. Each
		/// test sees the bits added by the one before, so the order matters. ARM64 adds ARMv7s,
		/// which then adds ARMv7, which then adds ARMv6. Reversing the order would leave an ARM64
		/// device without ARMv7 and ARMv6.
		/// </summary>
		void UpdateSupportedArchitectures ()
		{
			supported = architecture;
			if ((supported & IPhoneArchitecture.ARM64) != 0) supported |= IPhoneArchitecture.ARMv7s;
			if ((supported & IPhoneArchitecture.ARMv7s) != 0) supported |= IPhoneArchitecture.ARMv7;
			if ((supported & IPhoneArchitecture.ARMv7) != 0) supported |= IPhoneArchitecture.ARMv6;
		}

		/// <summary>
		/// Decides whether ProductType is read. iPhone and iPad need OS 8.0 or later, TV and watch
		/// always qualify, and an unknown family never does.
		/// </summary>
		static bool CanQueryDeviceArchitecture (AppleDeviceFamily family, IPhoneSdkVersion osVersion)
		{
			switch (family) {
			case AppleDeviceFamily.iPhone:
			case AppleDeviceFamily.iPad:
				return osVersion >= IPhoneSdkVersion.V8_0;
			case AppleDeviceFamily.AppleTV:
			case AppleDeviceFamily.AppleWatch:
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Reads each value that is still missing and counts the reads that return null in i.
		/// Values already cached are skipped, so each later call only retries what failed before.
		/// Returns true only when nothing failed in this call and an architecture is known.
		/// </summary>
		bool TryGetValues ()
		{
			int i = 0;
			string tmp;

			if (family == AppleDeviceFamily.Unknown) {
				tmp = MobileDevice.AMDeviceCopyStringValue (device, "DeviceClass");
				if (tmp != null) {
					switch (tmp) {
					case "iPhone":
						family = AppleDeviceFamily.iPhone;
						break;
					case "iPod":
						// An iPod is treated as the iPhone family. A class string that matches no
						// case leaves the family Unknown without counting a failure, but the
						// architecture then stays None, so the result is still false.
						family = AppleDeviceFamily.iPhone;
						break;
					case "iPad":
						family = AppleDeviceFamily.iPad;
						break;
					case "Watch":
						family = AppleDeviceFamily.AppleWatch;
						break;
					case "AppleTV":
						family = AppleDeviceFamily.AppleTV;
						break;
					}
				} else
					++i;
			}

			if (name == null) {
				name = tmp = MobileDevice.AMDeviceCopyStringValue (device, "DeviceName");
				if (tmp == null)
					++i;
			}

			if (osVersion == null) {
				osVersion = tmp = MobileDevice.AMDeviceCopyStringValue (device, "ProductVersion");
				// The version is parsed only from a non-null string. On failure osVersion stays
				// null, so the next call reads it again.
				if (tmp != null)
					version = IPhoneSdkVersion.Parse (osVersion);
				else
					++i;
			}

			if (buildVersion == null) {
				buildVersion = tmp = MobileDevice.AMDeviceCopyStringValue (device, "BuildVersion");
				if (tmp == null)
					++i;
			}

			// Architecture needs both the family and the OS version. Without either, this call
			// does nothing and architecture stays None.
			if (family == AppleDeviceFamily.Unknown || osVersion == null) {
				// no-op
			} else if (CanQueryDeviceArchitecture (family, version)) {
				if (model == null) {
					model = tmp = MobileDevice.AMDeviceCopyStringValue (device, "ProductType");
					if (tmp != null) {
						if (architecture == IPhoneArchitecture.None) {
							GetDeviceCapabilities ();
							UpdateSupportedArchitectures ();
						}
					} else {
						++i;
					}
				}
			} else if (architecture == IPhoneArchitecture.None) {
				// iPhone or iPad below OS 8.0 gets an assumed architecture without reading
				// ProductType, so model stays null for these devices.
				switch (family) {
				case AppleDeviceFamily.iPhone:
					architecture = IPhoneArchitecture.ARM64;
					capabilities = IPhone5SCapabilities;
					UpdateSupportedArchitectures ();
					break;
				case AppleDeviceFamily.iPad:
					architecture = IPhoneArchitecture.ARMv7;
					capabilities = IPadCapabilities;
					UpdateSupportedArchitectures ();
					break;
				}
			}

			if (udid == null) {
				udid = tmp = MobileDevice.AMDeviceCopyStringValue (device, "UniqueDeviceID");
				if (tmp == null)
					++i;
			}

			return i == 0 && architecture != IPhoneArchitecture.None;
		}

		/// <summary>
		/// Checks cancellation before and after AMDeviceConnect. It disconnects again if
		/// cancellation arrives after connecting or if pairing validation fails, so a false result
		/// always leaves the handle disconnected. LoadProperties also uses it on the companion
		/// handle.
		/// </summary>
		static bool Connect (IntPtr device, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
				return false;

			uint rv = MobileDevice.AMDeviceConnect (device);
			if (rv != 0) {
				LoggingService.LogDebug ("AMDeviceConnect returned: 0x{0:x}", rv);
				return false;
			}

			if (cancellationToken.IsCancellationRequested) {
				MobileDevice.AMDeviceDisconnect (device);
				return false;
			}

			if ((rv = MobileDevice.AMDeviceValidatePairing (device)) != 0) {
				MobileDevice.AMDeviceDisconnect (device);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs the blocking native calls on a worker thread and returns true at once when already
		/// connected. The connection ID and interface type are recorded only after the static
		/// Connect succeeds.
		/// </summary>
		public Task<bool> Connect (CancellationToken cancellationToken = default (CancellationToken))
		{
			try {
				//get the connection ID and validate pairing
				return Task.Run (delegate {
					if (IsConnected)
						return true;

					if (!(isValid = Connect (device, cancellationToken)))
						return false;

					connectionID = MobileDevice.AMDeviceGetConnectionID (device);
					InterfaceType = (IPhoneInterfaceType)MobileDevice.AMDeviceGetInterfaceType (device);
					return true;
				}, cancellationToken);
			} catch (OperationCanceledException) {
				return Task.FromResult (false);
			}
		}

		/// <summary>
		/// If the device has a paired companion, connects to it, polls its UniqueDeviceID until the
		/// value is non-null or cancellation is requested, then disconnects. After that, polls
		/// TryGetValues on a worker until it succeeds. Cancellation ends quietly without an
		/// exception, so callers must check the properties themselves to tell a partial load from a
		/// complete one.
		/// </summary>
		public async Task LoadProperties (CancellationToken cancellationToken = default (CancellationToken))
		{
			//connect to the companion to query the UDID
			IntPtr companion = MobileDevice.AMDeviceCopyPairedCompanion (device);
			if (companion != IntPtr.Zero) {
				if (Connect (companion, cancellationToken)) {
					do {
						if (cancellationToken.IsCancellationRequested) {
							MobileDevice.AMDeviceDisconnect (companion);
							return;
						}

						CompanionUdid = MobileDevice.AMDeviceCopyStringValue (companion, "UniqueDeviceID");
					} while (CompanionUdid == null);

					MobileDevice.AMDeviceDisconnect (companion);
				}
			}

			try {
				await Task.Run (delegate {
					while (!TryGetValues ())
						cancellationToken.ThrowIfCancellationRequested ();
				}, cancellationToken);
			} catch (OperationCanceledException) {
				// no-op
			}
		}
		#endregion

		#region Connection

		/// <summary>
		/// The connection ID is cleared before the native call, so IsConnected is false afterwards
		/// even when AMDeviceDisconnect fails and this throws.
		/// </summary>
		public void Disconnect ()
		{
			if (!IsConnected)
				throw new Exception ("Not connected");

			connectionID = null;

			uint rv = MobileDevice.AMDeviceDisconnect (device);
			if (rv != 0)
				throw new InvalidOperationException (string.Format ("AMDeviceDisconnect returned: 0x{0:x}", rv));
		}

		/// <summary>
		/// Swaps the port to network byte order first: 10000 (0x2710) becomes 0x1027 on a
		/// little-endian host. Returns the native status, where 0 means success.
		/// </summary>
		public uint UsbMuxConnect (short port, out int socketHandle)
		{
			return MobileDevice.USBMuxConnectByPort (ConnectionID, IPAddress.HostToNetworkOrder (port), out socketHandle);
		}

		public event EventHandler Removed;

		internal void OnRemoved ()
		{
			// The handler is copied to a local so an unsubscribe on another thread cannot null it
			// between the check and the call.
			var h = Removed;
			if (h != null)
				h (this, EventArgs.Empty);
		}

		/// <summary>
		/// Begin/End async pattern. A dedicated background thread runs the retrying
		/// Connect(object), and the async result carries the port, token and stream between that
		/// thread and EndConnectStream.
		/// </summary>
		public IAsyncResult BeginConnectStream (short port, CancellationToken token, AsyncCallback callback, object state)
		{
			var asyncResult = new IPhoneStreamAsyncResult (callback, token, state) { Port = port };
			var t = new Thread (Connect) { Name = "USB BeginConnectStream", IsBackground = true };
			t.Start (asyncResult);
			return asyncResult;
		}

		public Stream EndConnectStream (IAsyncResult result)
		{
			var r = (IPhoneStreamAsyncResult)result;
			r.CheckError (throwOriginalError: false);
			// Stream is assigned only when the worker thread connected successfully.
			return r.Stream;
		}
		#endregion

		#region AMDevice Services

		/// <summary>
		/// Retries USBMuxConnectByPort every 100 ms for the first 20 s, then every 250 ms. Once 120
		/// s have passed it throws IOException, which goes to CompleteWithError. For example, a
		/// failure at 21 s switches the wait to 250 ms, and one at 121 s throws. The 120 s check
		/// runs only after the switch to 250 ms. ConnectionID is read inside the try, so "Not
		/// connected" also reaches the caller as an error result.
		/// </summary>
		void Connect (object state)
		{
			var r = (IPhoneStreamAsyncResult)state;
			//this can be called quite early in the device startup process, so we retry until we get a connection
			Stopwatch stopWatch = new Stopwatch ();
			int wait = 100;
			try {
				uint connectionID = ConnectionID;
				short port = IPAddress.HostToNetworkOrder (r.Port);

				stopWatch.Start ();

				while (!r.CancellationToken.IsCancellationRequested) {
					int socket;
					uint rv = MobileDevice.USBMuxConnectByPort (connectionID, port, out socket);
					if (rv != 0) {
						if(wait == 100 && stopWatch.ElapsedMilliseconds > 20000) {
							wait = 250;
						}
						else if(wait == 250 && stopWatch.ElapsedMilliseconds > 120000) {
							// The native status is cast to Errno only to name it in the message.
							throw new IOException(string.Format("USB connect timeout ({0}), likely because the app failed to launch. Please review device logs and/or crash reports for more information.", (Mono.Unix.Native.Errno)rv));
						}
						Thread.Sleep (wait);
						socket = -1;
						continue;
					}

					r.Stream = new IPhoneUsbStream (socket);
					r.Complete ();
					return;
				}
				r.CompleteWithError (new OperationCanceledException (r.CancellationToken));
			} catch (Exception e) {
				r.CompleteWithError(e);
			}
		}

		public void StartSession ()
		{
			uint res = MobileDevice.AMDeviceStartSession (AMDevice);
			if (res != 0)
				throw new MobileDeviceException (res, "AMDeviceStartSession");
		}

		/// <summary>
		/// Two specific return codes are accepted silently; any other nonzero code throws.
		/// </summary>
		public void StopSession ()
		{
			uint res = MobileDevice.AMDeviceStopSession (AMDevice);
			if (res == 0xe8000001)
				return;
			if (res == 0xe800002d)
				return;
			if (res != 0)
				throw new MobileDeviceException (res, "AMDeviceStopSession");
		}

		/// <summary>
		/// StopSession runs in finally, so the session is closed even when the action throws. If
		/// StopSession itself throws there, its exception replaces the action's.
		/// </summary>
		public void ExecuteWithSession (Action action)
		{
			StartSession ();
			try {
				action ();
			} finally {
				StopSession ();
			}
		}

		/// <summary>
		/// Builds an options dictionary with CloseOnInvalidate and InvalidateOnDetach both set to
		/// the CoreFoundation boolean true, looked up through Dlfcn. The NSString and dictionary
		/// wrappers are disposed once the native call returns. The returned handle is whatever the
		/// native call wrote, and any nonzero status throws MobileDeviceException.
		/// </summary>
		public IntPtr SecureStartService (string service)
		{
			IntPtr socket;
			const int kAMDNoError = 0;
			using (NSString name = (NSString)service)
			using (NSMutableDictionary dict = new NSMutableDictionary ())
			using (var closeOnInvalidate = new NSString ("CloseOnInvalidate"))
			using (var invalidateOnDetach = new NSString ("InvalidateOnDetach")) {
				IntPtr attribute = Dlfcn.GetIntPtr (new IntPtr (-2), "kCFBooleanTrue");
				dict.LowlevelSetObject (attribute, closeOnInvalidate.Handle);
				dict.LowlevelSetObject (attribute, invalidateOnDetach.Handle);
				uint rv = MobileDevice.AMDeviceSecureStartService (AMDevice, name.Handle, dict.Handle, out socket, IntPtr.Zero);
				if (rv != kAMDNoError)
					throw new MobileDeviceException (rv, "AMDeviceSecureStartService");
			}
			return socket;
		}

		/// <summary>
		/// Non-secure variant that needs no options dictionary and returns the socket as an int;
		/// any nonzero status throws.
		/// </summary>
		public int StartService (string service)
		{
			int socket;
			const int kAMDNoError = 0;
			using (NSString name = (NSString)service) {
				uint rv = MobileDevice.AMDeviceStartService (AMDevice, name.Handle, out socket, IntPtr.Zero);
				if (rv != kAMDNoError)
					throw new MobileDeviceException (rv, "AMDeviceStartService");
			}
			return socket;
		}
		#endregion

		#region Token

		/// <summary>
		/// Does nothing once Connection is set. On the main thread it queues itself on the thread
		/// pool and blocks until that run finishes, so the creation never runs on the main thread.
		/// Otherwise it copies the device reference, opens a connection for it, creates a token for
		/// that connection's identifier, and attaches the connection to the token.
		/// </summary>
		void ConnectToken ()
		{
			if (Connection != null)
				return;

			if (NSThread.IsMain) {
				var evt = new ManualResetEvent (false);
				ThreadPool.QueueUserWorkItem ((object v) => { ConnectToken (); evt.Set (); });
				evt.WaitOne ();
			} else {
				var deviceRef = MobileDevice.AMDeviceCreateCopy (AMDevice);
				Connection = DTDKRemoteDeviceConnection.ConnectionForDeviceRef (deviceRef);
				Token = new DTDKRemoteDeviceToken (DTDKRemoteDeviceToken.TokenWithDeviceIdentifier (Connection.Identifier));
				Token.AddConnection (Connection);
			}
		}

		Task ConnectTokenAsync (CancellationToken cancellationToken = default(CancellationToken))
		{
			return Task.Run (() => ConnectToken (), cancellationToken);
		}
		#endregion

		#region Applications

		/// <summary>
		/// Option 0 asks for every application. On failure it logs a warning and returns null
		/// rather than throwing.
		/// </summary>
		public NSDictionary LookupApplications ()
		{
			const ushort everything = 0;

			IntPtr outDict;
			uint ret = MobileDevice.AMDeviceLookupApplications (AMDevice, everything, out outDict);
			if (ret != 0) {
				LoggingService.LogWarning ("Failed to lookup applications.");
				return null;
			}

			return (NSDictionary)Runtime.GetNSObject (outDict);
		}

		/// <summary>
		/// Observes the named token property through key-value observing, triggers a fetch, then
		/// waits up to 15 seconds for the value to change. A timeout gives an empty list and a
		/// warning. Token must already exist, because this path never calls ConnectToken.
		/// </summary>
		IList<IPhoneDeviceApplication> LoadApplications (string property)
		{
			var observer = new WaitableObserver (property);
			Token.AddObserver (observer, (NSString)property, NSKeyValueObservingOptions.New, IntPtr.Zero);

			Token.FetchApplications ();

			var array  = (NSSet)observer.WaitForValueChange (TimeSpan.FromSeconds (15));
			Token.RemoveObserver (observer, (NSString)property);
			var result = new List<IPhoneDeviceApplication> ();

			if (array != null) {
				foreach (DTDKApplication application in array)
					result.Add (new IPhoneDeviceApplication (this, application));
			} else {
				LoggingService.LogWarning ("Failed to load '{0}' from '{1}': timed out.", property, Token.DeviceName);
			}

			return result;
		}

		/// <summary>
		/// The task completes only when the fetch callback runs, and a null set gives an empty
		/// list. Like LoadApplications, this needs Token to exist already.
		/// </summary>
		public Task<IList<IPhoneDeviceApplication>> FetchApplicationsAsync ()
		{
			var tcs = new TaskCompletionSource<IList<IPhoneDeviceApplication>> ();
			Token.FetchApplications ((numberA, applicationSet, numberB) => {
				var apps = new List<IPhoneDeviceApplication> ();

				if (applicationSet != null) {
					foreach (DTDKApplication application in applicationSet) {
						apps.Add (new IPhoneDeviceApplication (this, application));
					}
				}

				tcs.SetResult (apps);
			});
			return tcs.Task;
		}

		/// <summary>
		/// Connects the token, then resolves with the first application whose bundle identifier
		/// equals bundleId exactly. A null set or no match faults the task with HostingException
		/// 21.
		/// </summary>
		async public Task<IPhoneDeviceApplication> FindApplicationAsync (string bundleId)
		{
			await ConnectTokenAsync (CancellationToken.None);

			var tcs = new TaskCompletionSource<IPhoneDeviceApplication> ();
			Token.FetchApplications ((numberA, applicationSet, numberB) => {
				if (applicationSet != null) {
					foreach (DTDKApplication application in applicationSet) {
						if (application.BundleIdentifier == bundleId) {
							tcs.SetResult (new IPhoneDeviceApplication (this, application));
							return;
						}
					}
				}

				tcs.SetException (new HostingException (21, "Could not find the application '{0}' on the device '{1}'.", bundleId, Token.DeviceName));
			});
			return await tcs.Task;
		}

		/// <summary>
		/// Negates the token's passcode-lock flag read as a boolean.
		/// </summary>
		async public Task<bool> IsUnlockedAsync (CancellationToken cancellationToken = default (CancellationToken))
		{
			// Make sure the token is connected
			await ConnectTokenAsync (cancellationToken);

			return !Token.IsPasscodeLockedObj.BoolValue;
		}
		
		/// <summary>
		/// When the lock value is 1, polls it every 0.5 s on the main loop until it reads 0;
		/// returning false from the callback stops the repetition. There is no timeout. Any value
		/// other than 1 at the first check counts as unlocked at once.
		/// </summary>
		async public Task WaitForUnlockedAsync ()
		{
			// Make sure the token is connected
			await ConnectTokenAsync (CancellationToken.None);

			var tcs = new TaskCompletionSource<bool> ();
			if (Token.IsPasscodeLockedObj.Int32Value == 1) {
				LoggingService.LogWarning ("The device '{0}' is locked with a passcode, please unlock it.", Name);
				MacServices.InvokeRepeatedlyOnMainLoop (TimeSpan.FromSeconds (0.5), () => {
					if (Token.IsPasscodeLockedObj.Int32Value == 0) {
						LoggingService.LogInfo ("Device unlocked.");
						tcs.SetResult (true);
						return false;
					}

					return true;
				});
			} else {
				tcs.SetResult (true);
			}

			await tcs.Task;
		}

		/// <summary>
		/// Each read runs a fresh fetch and can block for up to 15 seconds.
		/// </summary>
		public IList<IPhoneDeviceApplication> SystemApplications {
			get { return LoadApplications ("systemApplications"); }
		}

		/// <summary>
		/// The token is connected first, so this works even before any other token-based call.
		/// </summary>
		async public Task<DTXConnection> GetPrimaryInstrumentsServerAsync ()
		{
			await ConnectTokenAsync (CancellationToken.None);
			return Token.PrimaryInstrumentsServer;
		}
		#endregion

		#region Misc

		/// <summary>
		/// Skipped when the OS version is the default one, and applied only to iPhone and iPad
		/// families. A major version below 6 throws code 33; for example, 5.1.1 gives Version[0] =
		/// 5 and throws.
		/// </summary>
		private void ValidateProductVersion ()
		{
			if (OSVersion.IsUseDefault)
				return;

			switch (DeviceFamily) {
				case AppleDeviceFamily.iPhone:
				case AppleDeviceFamily.iPad:
					break;
				default:
					return;
			}

			if (version.Version [0] < 6)
				throw new HostingException (33, "The device '{0}' has iOS {1}, but only iOS 6+ is supported when using Xcode 7+. Either use an older version of Xcode or upgrade the device.", Name, OSVersion);
		}

		/// <summary>
		/// The mounted flag short-circuits repeated calls. A plain failure to mount only logs a
		/// warning and leaves the flag false, so the next call tries again. HostingException passes
		/// through unchanged, and any other exception is wrapped as code 32.
		/// </summary>
		async public Task MountDeveloperDiskImageAsync ()
		{
			const long MISAGENT_RET_ERROR_ALREADY_MOUNTED = -402653133;
			const long MISAGENT_RET_ERROR_ALREADY_MOUNTED2 = -402653066;
			IntPtr err = IntPtr.Zero;

			if (developer_disk_mounted) {
				return;
			}

			try {
				ValidateProductVersion ();
				await ConnectTokenAsync (CancellationToken.None);
				LoggingService.LogInfo ("Mounting developer image on '{0}'", Name);
				bool rv;
				// With AppleSdkSettings.XcodeVersion major 7 or later, the token picks the image
				// itself. Otherwise the image is looked up with the last argument false, then
				// true, and code 34 is thrown when neither lookup finds one.
				if (AppleSdkSettings.XcodeVersion.Major >= 7) {
					rv = Token.MountDeveloperDiskImage (ref err);
				} else {
					NSUrl diskImage = DVTDeviceSupportFiles.GetIdealDeveloperDiskImage (OSVersionString, BuildVersion, false);
					if (diskImage == null)
						diskImage = DVTDeviceSupportFiles.GetIdealDeveloperDiskImage (OSVersionString, BuildVersion, true);

					if (diskImage == null)
						throw new HostingException (34, "Could not locate developer tools for iOS {0} ({1}) using Xcode {2}.", OSVersionString, BuildVersion, AppleSdkSettings.XcodeVersion);
					rv = Token.MountDeveloperDiskImage (diskImage, ref err);
				}

				// The error is examined whether or not the call returned true. The two
				// already-mounted codes are turned into success, and any other code is logged.
				if (err != IntPtr.Zero) {
					var error = (NSError)Runtime.GetNSObject (err);
					switch ((long)error.Code) {
					case MISAGENT_RET_ERROR_ALREADY_MOUNTED:
					case MISAGENT_RET_ERROR_ALREADY_MOUNTED2:
						rv = true;
						break;
					default:
						LoggingService.LogWarning ("Could not mount developer tools on '{0}': {1}", Name, error.LocalizedDescription);
						break;
					}
				}

				if (!rv) {
					LoggingService.LogWarning ("Failed to mount developer tools on '{0}'.", Name);
				} else {
					LoggingService.LogInfo ("Mounted developer image on '{0}'", Name);
					developer_disk_mounted = true;
				}
			} catch (HostingException) {
				throw;
			} catch (Exception ex) {
				throw new HostingException (32, ex, "Could not mount developer tools on '{0}': {1}", Name, ex.Message);
			}
		}
		#endregion

		/// <summary>
		/// For a watch this returns Companion, which stays null until something assigns it. Every
		/// other family returns itself.
		/// </summary>
		public IMobileDevice GetContainerDevice ()
		{
			if (DeviceFamily == AppleDeviceFamily.AppleWatch)
				return Companion;

			return this;
		}

		public Task<IMobileDevice> GetContainerDeviceAsync ()
		{
			var device = GetContainerDevice ();
			return Task.FromResult (device);
		}

		/// <summary>
		/// The reverse of GetContainerDevice: a watch returns itself, and any other device returns
		/// its Companion, which may be null.
		/// </summary>
		public IMobileDevice GetWatchDevice ()
		{
			if (this.DeviceFamily == AppleDeviceFamily.AppleWatch)
				return this;

			return Companion;
		}

		public Task<IMobileDevice> GetWatchDeviceAsync ()
		{
			return Task.FromResult (GetWatchDevice ());
		}

		/// <summary>
		/// Carries the port, cancellation token and resulting stream between BeginConnectStream,
		/// the worker thread and EndConnectStream.
		/// </summary>
		class IPhoneStreamAsyncResult : AggregateAsyncResult
		{
			public CancellationToken CancellationToken;

			//only valid if complete with no exception
			public IPhoneUsbStream Stream;
			public short Port;

			public IPhoneStreamAsyncResult (AsyncCallback callback, CancellationToken token, object state)
				: base (callback, state)
			{
				CancellationToken = token;
			}
		}
	}
}
