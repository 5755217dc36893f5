/*
 * Drives Apple's developer and simulator frameworks from managed code to install, launch and watch
 * apps on simulators and devices. Initialize must succeed first. It checks for a 64-bit process
 * and Xcode 7 or newer, opens the developer frameworks, and registers the Objective-C bindings.
 * Simulator launches run as one async sequence on the main NSRunLoop while the caller pumps that
 * loop: watchdog settings are raised, the app is installed and launched with retries, and its pid
 * is polled until it exits. Watch launches talk to instruments servers over DTX channels, and a
 * ProcessObserver receives the observed pid and output. A debugger port found in the launch
 * environment is copied into a System V shared memory segment.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Linq;
using System.Globalization;
using CoreSimulator;
using Foundation;
using ObjCRuntime;
using CoreGraphics;
using Mono.Unix.Native;
using Mono.Unix;

namespace Xamarin.MacDev {
	public static partial class MacServices {
		
		/// <summary>
		/// Set only on the last line of a successful Initialize, so a call that throws leaves it
		/// false.
		/// </summary>
		public static bool Initialized { get; private set; }

		/// <summary>
		/// False when LoadFrameworks throws. Initialize does not throw for that case and still
		/// finishes, so callers must check this flag as well as Initialized.
		/// </summary>
		public static bool IsSupported { get; private set; }

		/// <summary>
		/// Becomes true in Initialize after LoadFrameworks has run and just before this assembly's
		/// types are registered with the runtime.
		/// </summary>
		internal static bool CanRegisterNow;

		/// <summary>
		/// Builds a System V IPC key from an existing file path and an id. It returns -1 on
		/// failure, and SetLastError lets the caller read errno back through
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport ("/usr/lib/libc.dylib", EntryPoint = "ftok", SetLastError = true)]
		static extern int ftok (string path, int id);

		/// <summary>
		/// Returns the segment identifier for a key, or -1 with errno set.
		/// </summary>
		[DllImport ("/usr/lib/libc.dylib", EntryPoint = "shmget", SetLastError = true)]
		static extern int shmget (int key, int size, int shmflg);

		/// <summary>
		/// Maps the segment into this process. Failure is (void*)-1, which is why the caller
		/// compares against both zero and -1.
		/// </summary>
		[DllImport ("/usr/lib/libc.dylib", EntryPoint = "shmat", SetLastError = true)]
		static extern IntPtr shmat (int shmid, IntPtr shmaddr, int shmflg);

		/// <summary>
		/// Detaches the mapping from this process only; the segment itself stays in place.
		/// </summary>
		[DllImport ("/usr/lib/libc.dylib", EntryPoint = "shmdt", SetLastError = true)]
		static extern int shmdt (IntPtr shmaddr);

		/// <summary>
		/// Turns an errno value into a native message pointer, used here only to build log text.
		/// </summary>
		[DllImport ("/usr/lib/libc.dylib", EntryPoint = "strerror")]
		internal static extern IntPtr strerror (int errno);

		/// <summary>
		/// Later calls return at once when Initialized is true. The version checks throw before
		/// anything is registered, and the SimDevice check at the end throws if this assembly's
		/// bindings did not resolve to a native class.
		/// </summary>
		public static void Initialize (bool enable_xcode_plugins = false)
		{
			if (Initialized)
				return;

			// IntPtr.Size is 8 only in a 64-bit process.
			if (IntPtr.Size != 8)
				throw new HostingException (HostingResult.RuntimeNeeds64Bits, "This library only runs in a 64bit process.");

			if (AppleSdkSettings.XcodeVersion.Major < 7)
				throw new HostingException (HostingResult.RequiresXcode7, "This library only works with Xcode 7 or newer.");

			// Foundation's bindings are registered before the frameworks are opened. This assembly
			// is registered only after LoadFrameworks has tried to load them.
			Runtime.RegisterAssembly (typeof (NSObject).Assembly);

			// A failure here does not stop Initialize; it only clears IsSupported.
			try {
				LoadFrameworks ();
				IsSupported = true;
			} catch {
				IsSupported = false;
			}

			CanRegisterNow = true;
			Runtime.RegisterAssembly (typeof (MacServices).Assembly);

			// Plug-ins load after this assembly is registered and only on request.
			if (enable_xcode_plugins)
				LoadXcodePlugins ();

			// Verify that we did register our classes.
			if (Class.GetHandle (typeof (SimDevice)) == IntPtr.Zero)
				throw new HostingException (HostingResult.FailedToRegisterBindings, "Failed to register bindings. Please make sure Xamarin.Hosting.dll is not registered before calling Services.Initialize.");

			Initialized = true;
		}

		/// <summary>
		/// Opens Apple's developer frameworks by paths relative to the developer root, in the order
		/// written. DVTPlatform.Initialize runs once the device kit and connection frameworks are
		/// open and before the service and portal frameworks. The Swift runtime libraries and the
		/// frameworks listed with them load only for Xcode 8 or newer. Paths that do not exist are
		/// skipped by LoadFramework, but a present file that fails to open throws. After
		/// IDEFoundation, developer paths are set up and all platforms are loaded.
		/// </summary>
		static void LoadFrameworks ()
		{
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTFoundation.framework/Versions/A/DVTFoundation"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTiPhoneSimulatorRemoteClient.framework/DVTiPhoneSimulatorRemoteClient"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "Library/PrivateFrameworks/CoreSimulator.framework/CoreSimulator"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DTDeviceKitBase.framework/DTDeviceKitBase"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTKit.framework/DVTKit"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DTDeviceKit.framework/DTDeviceKit"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DTXConnectionServices.framework/DTXConnectionServices"));
			DVTPlatform.Initialize ();

			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTSourceControl.framework/DVTSourceControl"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTServices.framework/DVTServices"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTPortal.framework/DVTPortal"));
			// Xcode 8 and newer: the Swift runtime dylibs come first, then the additional shared
			// frameworks in this block.
			if (AppleSdkSettings.XcodeVersion.Major >= 8) {
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftCore.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftDarwin.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftObjectiveC.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftDispatch.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftXPC.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftos.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftIOKit.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftCoreGraphics.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftFoundation.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftCoreData.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftCoreImage.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftQuartzCore.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/libswiftAppKit.dylib"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTDocumentation.framework/DVTDocumentation"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTAnalyticsClient.framework/DVTAnalyticsClient"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTAnalytics.framework/DVTAnalytics"));
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/SourceKit.framework/SourceKit"));
			}
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/IDEFoundation.framework/IDEFoundation"));

			// IDEDeveloperPaths is looked up by class name, so this must follow the IDEFoundation
			// load above.
			DVTDeveloperPaths.InitializeApplicationDirectoryName ("Xcode");
			DVTDeveloperPaths.SetDefaultDeveloperPathsClass (Class.GetHandle ("IDEDeveloperPaths"));
			IntPtr error;
			// The error pointer returned by LoadAllPlatforms is not read.
			DVTPlatform.LoadAllPlatforms (out error);
		}

		/// <summary>
		/// Opens the IDE and Interface Builder frameworks, with DVTProducts only for Xcode 8 or
		/// newer. It then fills the shared plug-in manager's search paths with Xcode's PlugIns
		/// folder, the core plug-in search path obtained with a null platform, and each platform's
		/// own core path. The bundle extension and exposed capabilities are all in place before
		/// ScanForPlugIns runs at the end.
		/// </summary>
		static void LoadXcodePlugins ()
		{
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DTGraphKit.framework/DTGraphKit"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTDeveloperModeHelper.framework/DVTDeveloperModeHelper"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DADocSetAccess.framework/DADocSetAccess"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DADocSetManagement.framework/DADocSetManagement"));
			if (AppleSdkSettings.XcodeVersion.Major >= 8)
				LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../SharedFrameworks/DVTProducts.framework/DVTProducts"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/IDEKit.framework/IDEKit"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/IBFoundation.framework/IBFoundation"));
			LoadFramework (Path.Combine (AppleSdkSettings.DeveloperRoot, "../Frameworks/IBAutolayoutFoundation.framework/IBAutolayoutFoundation"));

			var pluginManager = DVTPlugInManager.DefaultPluginManager;

			var bundleSearchPaths = pluginManager.MutableSearchPaths;
			bundleSearchPaths.Add (new NSString (Path.Combine (AppleSdkSettings.DeveloperRoot, "../PlugIns")));
			IntPtr error;
			// Called once with null here, and once per platform in the loop below.
			var default_plugins_path = DVTDeveloperPaths.DefaultPaths.CorePlugInSearchPathForPlatform (null);
			foreach (var path in default_plugins_path.SearchDirectoryFilePaths)
				bundleSearchPaths.Add (new NSString (path.PathString));
			foreach (var platform in DVTPlatform.AllPlatforms) {
				var sp = DVTDeveloperPaths.DefaultPaths.CorePlugInSearchPathForPlatform (platform);
				foreach (var path in sp.SearchDirectoryFilePaths)
					bundleSearchPaths.Add (new NSString (path.PathString));
			}

			// These settings are all added before ScanForPlugIns is called.
			pluginManager.MutablePathExtensions.Add ((NSString) "ideplugin");
			pluginManager.MutableExposedCapabilities.Add ((NSString) "build-system");
			pluginManager.MutableExposedCapabilities.Add ((NSString) "core-data");
			pluginManager.MutableExposedCapabilities.Add ((NSString) "appkit");
			pluginManager.MutableExposedCapabilities.Add ((NSString) "user-interface");
			pluginManager.MutableExposedCapabilities.Add ((NSString) "foundation");

			pluginManager.ScanForPlugIns (out error);
		}

		/// <summary>
		/// A missing file is skipped silently, so frameworks absent from the selected Xcode are
		/// ignored. A file that exists but cannot be opened throws FailedToOpenFramework with
		/// dlerror's text.
		/// </summary>
		static void LoadFramework (string framework)
		{
			if (!File.Exists (framework))
				return;

			// The handle is not kept; the library stays loaded for the life of the process.
			var handle = Dlfcn.dlopen (framework, 1);
			if (handle == IntPtr.Zero)
				throw new HostingException (HostingResult.FailedToOpenFramework, "Could not load the framework '{0}' (path: {1}): {2}", Path.GetFileName (framework), framework, Dlfcn.dlerror ());
		}

		/// <summary>
		/// Version compares component by component. For example, Xcode 6.1 throws
		/// RequiresNewerXcodeVersion, while 6.2 and 7.0 pass.
		/// </summary>
		static void VerifyWatchVersion ()
		{
			if (AppleSdkSettings.XcodeVersion < new Version (6, 2))
				throw new HostingException (HostingResult.RequiresNewerXcodeVersion, "{0} requires Xcode version {1} (current version: {2} from {3})", "The Watch simulator", new Version (6, 2), AppleSdkSettings.XcodeVersion, AppleSdkSettings.XcodePath);
		}

		/// <summary>
		/// Only the exact key __XAMARIN_DEBUG_PORT__ is used. A value that does not parse as an
		/// int, such as an empty string, is ignored without logging, and a null dictionary is a
		/// no-op.
		/// </summary>
		public static void PrepareAppLaunch (Dictionary<string, string> environment)
		{
			// the environment dictionary can contain a variable containing the debugger port,
			// which we use to create shared memory with, so mtouch can pick up on that port
			// and create a debugger.

			if (environment == null)
				return;
			
			// Dictionary keys are unique, so this writes the segment at most once per call.
			foreach (var kvp in environment) {
				if (kvp.Key != "__XAMARIN_DEBUG_PORT__")
					continue;

				int portValue;
				if (int.TryParse (kvp.Value, out portValue))
					CreateDebugConfigurationSharedMemory (portValue);
			}
		}

		/// <summary>
		/// Tells the companion device's instruments server that a watch app for appId is about to
		/// be installed. Obtaining the server is bounded by IterateWithTimeout with its defaults:
		/// 250 ms per attempt, up to 10 attempts. The reply is logged but not checked, so an error
		/// status in it does not fail the task.
		/// </summary>
		static async Task NotifyWatchInstallationAsync (IMobileDevice watchDevice, string appId)
		{
			// We're in a hurry here, the watch device doesn't have to be set up yet,
			// set a strict timeout.
			var instruments = await IterateWithTimeout (() => watchDevice.GetPrimaryInstrumentsServerAsync (), "Get instruments server");

			// Prepare watch process control channel
			DTXChannel watch_process_control = instruments.CreateWatchProcessControlChannel ();

			// Send messages to launch the app
			DTXMessage msg = DTXMessage.Create ("willInstallWatchAppForCompanionIdentifier:", appId);
			DTXMessage reply = await watch_process_control.SendControlAsync (msg);
			LoggingService.LogInfo ("Notified watch installation: {0}", reply);
		}

		/// <summary>
		/// Launches a watch app in two stages. First, the instruments server on the extension's
		/// host is asked over an xpccontrol channel to observe the extension's XPC service, and a
		/// ProcessObserver receives the resulting pid and output. Then the phone's instruments
		/// server is asked over a watch process control channel to launch the watch app for the
		/// container app's identifier. Success is judged by cfg.LaunchedTask finishing within the
		/// timeout, with the launch message resent on each miss.
		/// </summary>
		public static async Task LaunchWatchOSAppAsync (IPhoneLaunchConfiguration cfg)
		{
			if (!cfg.AppBundle.IsWatchOSApp)
				throw new HostingException (HostingResult.NotAWatchOSApp, "The app bundle {0} is not a Watch app.", cfg.AppBundle.BundlePath);

			cfg.AppBundle.Validate ();

			IMobileDevice device = cfg.Device;
			IMobileDevice watch_device = cfg.WatchDevice;
			string watchAppId = cfg.AppBundle.BundleIdentifier;
			string watchExtensionId = cfg.AppBundle.WatchExtensionBundleIdentifier;
			string appId = cfg.AppBundle.ContainerBundle.BundleIdentifier;
			// Masking keeps only the watch launch bits, so other flags in cfg.LaunchMode do not
			// reach the switch below.
			LaunchMode mode = cfg.LaunchMode & LaunchMode.WatchModeMask;
			string jsonFile = cfg.WatchNotificationFile;

			LoggingService.LogInfo ("Launching {0} (with extension {2}) on '{1}'", watchAppId, device.Name, watchExtensionId);

			VerifyWatchVersion ();

			// Registers ProcessObserver's protocols before an instance becomes a dispatch target
			// below. Repeat calls return at once.
			ProcessObserver.Initialize ();

			if (device == null)
				throw new ArgumentNullException ("device");

			if (string.IsNullOrEmpty (watchAppId))
				throw new ArgumentNullException ("watchAppId");

			if (string.IsNullOrEmpty (watchExtensionId))
				throw new ArgumentNullException ("watchExtensionId");

			if (!device.SupportsFeature ("com.apple.instruments.remoteserver"))
				throw new HostingException (HostingResult.DeviceDoesNotSupportRequiredServices, "The selected device '{0}' ('{1}') does not support the required services for debugging ('{2}')", device.Name, device.Udid, "com.apple.instruments.remoteserver");
			
			DVTPlatform.Initialize ();

			// Ensure developer disk image is uploaded
			await device.MountDeveloperDiskImageAsync ();
			// Both the phone and the watch get the developer disk image, phone first.
			await watch_device.MountDeveloperDiskImageAsync ();

			NSString launchMode = null;
			// Default sends no launch mode key and Glance sends one. Neither may carry a JSON
			// file. Notification requires an existing JSON file, which becomes the payload later.
			// Any other masked value throws InvalidWatchLaunchMode.
			switch (mode) {
			case LaunchMode.WatchDefault:
				if (jsonFile != null)
					throw new ArgumentOutOfRangeException ("cfg", "Can't specify 'jsonFile' when launch mode is 'Default'");
				break;
			case LaunchMode.WatchGlance:
				launchMode = (NSString) "IDEWatchLaunchMode-Glance";
				if (jsonFile != null)
					throw new ArgumentOutOfRangeException ("cfg", "Can't specify 'jsonFile' when launch mode is 'Glance'");
				break;
			case LaunchMode.WatchNotification:
				launchMode = (NSString) "IDEWatchLaunchMode-Notification";
				if (string.IsNullOrEmpty (jsonFile))
					throw new ArgumentOutOfRangeException ("cfg", "Must specify 'jsonFile' when launch mode is 'Notification'");
				if (!File.Exists (jsonFile))
					throw new FileNotFoundException ("File not found", jsonFile);
				break;
			default:
				throw new HostingException (HostingResult.InvalidWatchLaunchMode, "Invalid watch launch mode: {0}", mode.ToString ());
			}

			// WatchOS 1 extensions run on the phone, so the XPC service is observed there; other
			// watch apps are observed on the watch device itself.
			IMobileDevice xpc_device = (cfg.AppBundle.IsWatchOS1App) ? device : watch_device;

			// Start instruments server
			LoggingService.LogInfo ("Starting instruments server on '{0}'", xpc_device.Name);
			var xpc_instruments = await xpc_device.GetPrimaryInstrumentsServerAsync ();
			LoggingService.LogInfo ("Started instruments server on '{0}'", xpc_device.Name);

			// A capability version of zero or less is treated as the service being absent. Both
			// services checked here are needed for the two channels made below.
			if (xpc_instruments.RemoteCapabilityVersion ("com.apple.instruments.server.services.device.xpccontrol") <= 0)
				throw new HostingException (HostingResult.DeviceDoesNotSupportRequiredServices, "The selected device '{0}' ('{1}') does not support the required services for debugging ('{2}')", device.Name, device.Udid, "com.apple.instruments.server.services.device.xpccontrol");
			
			if (xpc_instruments.RemoteCapabilityVersion ("com.apple.instruments.server.services.processcontrol") <= 0)
				throw new HostingException (HostingResult.DeviceDoesNotSupportRequiredServices, "The selected device '{0}' ('{1}') does not support the required services for debugging ('{2}')", device.Name, device.Udid, "com.apple.instruments.server.services.processcontrol");

			// The extension's bundle identifier, not the watch app's, is the service xpccontrol is
			// asked to observe.
			var xpcIdentifier = (NSString) watchExtensionId;

			// Prepare xpc control channel
			DTXChannel xpccontrol = xpc_instruments.MakeChannelWithIdentifier ("com.apple.instruments.server.services.device.xpccontrol");
			DTXChannel processcontrol = xpc_instruments.MakeChannelWithIdentifier ("com.apple.instruments.server.services.processcontrol");
			// The observer answers xpccontrol callbacks. It later uses the processcontrol channel
			// to watch the pid it is told about.
			xpccontrol.SetDispatchTarget (new ProcessObserver () { ProcessControl = processcontrol, StdOutPath = cfg.StdoutPath, Config = cfg });
			xpccontrol.SetMessageHandler (delegate {
				LoggingService.LogInfo ("XPC control message received");
			});

			// stop observing when we exit
			cfg.Exited += (sender, e) =>  {
				xpccontrol.Dispose ();
			};

			// Environment and arguments are converted to Foundation objects. Arguments stays null
			// when cfg.Arguments is null, and that null is sent as the arguments value.
			var environment = new NSMutableDictionary ();
			if (cfg.Environment != null) {
				foreach (var kvp in cfg.Environment)
					environment.Add ((NSString) kvp.Key, (NSString) kvp.Value);
			}
			NSArray arguments = null;
			if (cfg.Arguments != null)
				arguments = NSArray.FromStrings (cfg.Arguments.ToArray ());
			
			var options = new NSMutableDictionary () {
				{ (NSString) "EnableExtension", new NSNumber (1) },
				{ (NSString) "DisableMemoryLimits", new NSNumber (0) },
			};
			// StartSuspendedKey=false is added only when no native debugger will attach; otherwise
			// the key is left out of the options.
			if (!cfg.WaitForNativeDebugger)
				options.Add ((NSString) "StartSuspendedKey", new NSNumber (false));

			var msg = DTXMessage.MessageWithSelector (new Selector ("observeServicesWithIdentifier:requestingProcess:environment:arguments:options:"),
				11, (NSObject) xpcIdentifier,
				3, (NSObject) null,
				11, (NSObject) environment,
				11, (NSObject) arguments,
				11, (NSObject) options,
				0, (NSObject) null);
			
			// Newlines in the Foundation descriptions are replaced with spaces to keep this log
			// entry readable.
			LoggingService.LogInfo ("Requesting xpc observation on: '{0}' for '{1}'\n\tArguments: {2}\n\tEnvironment variables: {3}\n\tOptions: {4}\n\tMessage: {5}", xpc_device.Name, xpcIdentifier, arguments?.ToString ()?.Replace ("\n", " "), environment?.ToString ()?.Replace ("\n", " "), options?.ToString ()?.Replace ("\n", " "), msg);
			DTXMessage reply = await xpccontrol.SendControlAsync (msg);
			LoggingService.LogInfo ("Got observe answer: {0}", reply);

			// Start instruments server
			var deviceInstruments = await device.GetPrimaryInstrumentsServerAsync ();

			// Prepare watch process control channel
			DTXChannel watch_process_control = deviceInstruments.CreateWatchProcessControlChannel ();

			var dict = new NSMutableDictionary ();
			if (launchMode != null)
				dict.Add ((NSString) "IDEWatchLaunchMode", launchMode);
			// The notification payload is the JSON file parsed by NSJsonSerialization. A null
			// result throws CouldNotParseFile with the NSError's text.
			if (mode == LaunchMode.WatchNotification) {
				using (NSData data = NSData.FromFile (jsonFile)) {
					NSError error;
					NSObject payload = NSJsonSerialization.Deserialize (data, 0, out error);
					if (payload == null)
						throw new HostingException (HostingResult.CouldNotParseFile, "Could not parse the file '{0}': {1}", jsonFile, error.ToString ());
					dict.Add ((NSString) "IDEWatchNotificationPayload", payload);
				}
			}

			// Send messages to launch the app
			msg = DTXMessage.MessageWithSelector (new Selector ("launchWatchAppForCompanionIdentifier:options:"),
				appId, dict, IntPtr.Zero);

			// Each pass sends the launch message, then waits up to 15 s for cfg.LaunchedTask. For
			// example, with MAX_LAUNCH_ATTEMPTS at 10, a launch seen on the third pass logs 10 - 8
			// + 1 = 3 of 10 and leaves the loop with done true. If no pass succeeds, attemptsLeft
			// reaches 0 after ten sends and CouldNotLaunchAppOnDeviceAfterMaxAttempts is thrown.
			int attemptsLeft = MAX_LAUNCH_ATTEMPTS;
			var launchCompletedTask = cfg.LaunchedTask;
			var done = false;
			var timeout = TimeSpan.FromSeconds (15);
			do {
				LoggingService.LogInfo ("Requesting launch on '{0}' for '{1}':\n\tOptions: {3}\n\tMessage: {2}", device.Name, appId, msg, dict?.ToString ()?.Replace ("\n", "\n\t"));
				reply = await watch_process_control.SendControlAsync (msg);
				LoggingService.LogInfo ("Got launch answer: {0}", reply);

				// Blocks this thread through .Result for up to the timeout. Done is true only if
				// the launched task finished before the delay.
				done = Task.WhenAny (launchCompletedTask, Task.Delay (timeout)).Result == launchCompletedTask;
				var launched = done ? "Launched" : "Could not launch: timed out";
				if (done) {
					LoggingService.LogInfo ($"{launched} after {MAX_LAUNCH_ATTEMPTS - attemptsLeft + 1}/{MAX_LAUNCH_ATTEMPTS} attempt(s).");
				} else if (attemptsLeft > 0) {
					LoggingService.LogInfo ($"{launched} (attempt #{MAX_LAUNCH_ATTEMPTS - attemptsLeft + 1}/{MAX_LAUNCH_ATTEMPTS}) after {timeout.TotalSeconds} s. Trying again.");
				}
			} while (--attemptsLeft > 0 && !done);

			if (attemptsLeft == 0 && !done)
				throw new HostingException (HostingResult.CouldNotLaunchAppOnDeviceAfterMaxAttempts, "Could not launch the app '{0}' on the device '{1}' after {2} attempts.", cfg.AppBundle.BundleIdentifier, watch_device.Name, MAX_LAUNCH_ATTEMPTS);
			// Only reached after a successful pass. The last reply's error status is checked then.
			if (reply.ErrorStatus != 0)
				throw new HostingException (HostingResult.CouldNotLaunchApp, "Failed to launch the app '{0}' on the device '{1}': {2}", cfg.AppBundle.BundleIdentifier, watch_device.Name, reply.Error);
		}

		/// <summary>
		/// Resolves the container device, then asks its watch process control channel to terminate
		/// the watch app registered under the container bundle's identifier, with empty options.
		/// The reply is only logged, and a non-zero error status does not throw.
		/// </summary>
		public static async Task KillWatchAppAsync (IMobileDevice device, AppBundle bundle)
		{
			VerifyWatchVersion ();

			if (device == null)
				throw new ArgumentNullException ("device");
			if (bundle == null)
				throw new ArgumentNullException ("bundle");

			var containerDevice = await device.GetContainerDeviceAsync ();

			string bundleId = bundle.ContainerBundle.BundleIdentifier;
			LoggingService.LogInfo ("Killing watch app for '{0}' on '{1}'", bundleId, containerDevice.Name);

			var instruments = await containerDevice.GetPrimaryInstrumentsServerAsync ();
			DTXChannel channel = instruments.CreateWatchProcessControlChannel ();
			var dict = new NSMutableDictionary ();
			DTXMessage msg = DTXMessage.MessageWithSelector (new Selector ("terminateWatchAppForCompanionIdentifier:options:"), bundleId, dict, IntPtr.Zero);
			DTXMessage rsp = await channel.SendControlAsync (msg);
			LoggingService.LogInfo ("Killed watch app for '{0}' on '{1}': {2}", bundleId, containerDevice.Name, rsp);
		}

		/// <summary>
		/// Backslashes are escaped before quotes, so the backslashes added for quotes are not
		/// doubled. For example, the text my "app" becomes "my \"app\"" including the outer quotes,
		/// which cp then sees as one argument.
		/// </summary>
		static string QuoteArgument (string value)
		{
			return "\"" + value.Replace ("\\", "\\\\").Replace ("\"", "\\\"") + "\"";
		}

		/// <summary>
		/// Installs the bundle under its own CFBundleIdentifier. An install failure is only logged,
		/// so the caller goes on to launch anyway. For watch-family devices the bundle is first
		/// copied with cp -a to a temporary path, which the finally block removes whether or not
		/// the install succeeded.
		/// </summary>
		static void InstallApplicationInSimulator (SimDevice device, string appPath)
		{
			IntPtr err;
			var appUrl = NSUrl.FromFilename (appPath);
			var appBundle = NSBundle.FromPath (appPath);
			var installOptions = new NSMutableDictionary ();
			installOptions.Add ((NSString) "CFBundleIdentifier", (NSString) appBundle.BundleIdentifier);

			LoggingService.LogInfo ("Installing {0} with Bundle Identifier {1}...", appPath, appBundle.BundleIdentifier);

			string tmpdir = null;
			try {
				// Due to http://openradar.me/15777688 things break horribly if you install a watch extension directly.
				// Work around the problem by by copying the app bundle to a temp directory, then installing that new path.
				if (device.DeviceType.ProductFamilyId == AppleDeviceFamily.Watch) {
					// GetTempFileName creates an empty file. Deleting it leaves a unique unused
					// path that cp -a then creates as a copy of the bundle.
					tmpdir = Path.GetTempFileName ();
					File.Delete (tmpdir);
					LoggingService.LogInfo ("Copying {0} to temporary path {1}...", appPath, tmpdir);
					Process.Start ("cp", string.Format ("-a {0} {1}", QuoteArgument (appPath), QuoteArgument (tmpdir))).WaitForExit ();
					appUrl = NSUrl.FromFilename (tmpdir);
				}

				if (device.InstallApplication (appUrl, installOptions, out err)) {
					LoggingService.LogInfo ("Installed '{0}' from {1}", appBundle.BundleIdentifier, appPath);
				} else {
					var error = Runtime.GetNSObject (err);
					LoggingService.LogInfo ("Failed to install {0}: {1}", appBundle.BundleIdentifier, error);
					LoggingService.LogInfo ("Will try to launch anyway.");	
				}
			} finally {
				if (!string.IsNullOrEmpty (tmpdir) && Directory.Exists (tmpdir))
					Directory.Delete (tmpdir, true);
			}
		}

		/// <summary>
		/// Builds CoreSimulator launch options from cfg and launches by bundle identifier,
		/// preferring cfg.BundleIdentifier over the bundle's own. Output paths, background fetch
		/// and debugger wait are added only when set. It returns the first positive pid, or the
		/// last non-positive result once every attempt has failed.
		/// </summary>
		static int LaunchApplicationInSimulatorInternal (IPhoneLaunchConfiguration cfg)
		{
			var app_id = cfg.BundleIdentifier ?? cfg.AppBundle.BundleIdentifier;
			var environment_variables = cfg.Environment;
			var launch_options = new NSMutableDictionary ();
			var device = (SimDevice)cfg.Device;
			var stdoutPath = cfg.StdoutPath;
			var stderrPath = cfg.StderrPath;
			var argv = cfg.Arguments;

			IntPtr err = IntPtr.Zero;

			if (!string.IsNullOrEmpty (stdoutPath))
				launch_options.Add ((NSString) "stdout", (NSString) stdoutPath);
			if (!string.IsNullOrEmpty (stderrPath))
				launch_options.Add ((NSString) "stderr", (NSString) stderrPath);
			if (cfg.LaunchForBackgroundFetch)
				launch_options.Add ((NSString) "event_type", (NSString) "background_fetch");
			if (cfg.WaitForNativeDebugger)
				launch_options.Add ((NSString) "wait_for_debugger", NSNumber.FromBoolean (true));

			// For watch-family simulators these three variables are added. Add throws if the
			// environment already holds one of these keys, and a non-null cfg.Environment is
			// changed in place.
			if (device.DeviceFamily == AppleDeviceFamily.Watch) {
				// Work around https://openradar.appspot.com/22308483 by telling the watch simulator that
				// the app was launched by Xcode, making it remove the watchdog limits on us (which it otherwise disables
				// for Xcode-initiated launches).
				if (environment_variables == null)
					environment_variables = new Dictionary<string, string> ();
				environment_variables.Add ("WK_APP_LAUNCHED_BY_XCODE", "YES");

				environment_variables.Add ("NSUnbufferedIO", "YES");

				environment_variables.Add ("SHK_DISABLE_WATCHDOG","1");
			}

			NSMutableDictionary env_vars;
			// An empty or null environment leaves the key out. Arguments are always sent, as an
			// empty array when there are none.
			if (environment_variables != null && environment_variables.Count > 0) {
				env_vars = new NSMutableDictionary ();
				foreach (var kvp in environment_variables)
					env_vars.Add ((NSString) kvp.Key, (NSString) kvp.Value);
				launch_options.Add ((NSString) "environment", env_vars);
			}

			if (argv != null && argv.Count > 0) {
				launch_options.Add ((NSString) "arguments", NSArray.FromStrings (argv.ToArray ()));
			} else {
				launch_options.Add ((NSString) "arguments", new NSArray ());
			}

			// The delay grows by one second per failure: 1 s after attempt 1 up to 9 s after
			// attempt 9. Ten failed attempts therefore spend 45 s asleep before returning the
			// failing pid.
			int attempt = 1;
			do {
				LoggingService.LogInfo ("Launching {0}, attempt #{1}...", app_id, attempt);

				int pid = device.LaunchApplication ((NSString) app_id, launch_options, out err);

				if (pid > 0) {
					LoggingService.LogInfo ("Launched {0} with pid {1}", app_id, pid);
					return pid;
				}

				if (attempt < MAX_LAUNCH_ATTEMPTS) {
					LoggingService.LogInfo ("Could not launch application: {0}. Will try again in {1} second(s).", Runtime.GetNSObject (err), attempt);
					Thread.Sleep (attempt * 1000);
					attempt++;
				} else {
					LoggingService.LogInfo ("Could not launch application: {0}", Runtime.GetNSObject (err));
					return pid;
				}
			} while (true);
		}

		/// <summary>
		/// Queues the whole sequence on the main run loop and blocks the caller until it signals
		/// stopped. The sequence raises the watchdog settings, which may shut the simulator down,
		/// before the Simulator app is started and the device selected. It then installs the app,
		/// starts the assets provider, writes the debug port segment, and launches. The loop below
		/// pumps the main run loop in 0.1 s slices so the queued timer and anything scheduled on
		/// that run loop can run.
		/// </summary>
		public static void LaunchApplicationInSimulator (IPhoneLaunchConfiguration cfg)
		{
			var stopped = new ManualResetEvent (false);
			Exception failure = null;
			InvokeOnRunLoop (async delegate {
				try {
					await DisableSimulatorWatchdogsAsync ((SimDevice) cfg.Device);

					await IPhoneSimulatorApplication.LaunchAsync ((SimDevice) cfg.Device);

					await IPhoneSimulatorApplication.SelectDeviceAsync ((SimDevice) cfg.Device);

					if (cfg.AppBundle != null) {
						InstallApplicationInSimulator ((SimDevice) cfg.Device, cfg.AppBundle.BundlePath);
					}

					await IPhoneSimulatorApplication.LaunchAssetsProviderAsync ((SimDevice) cfg.Device, cfg.AssetsPath);

					MacServices.PrepareAppLaunch (cfg.Environment);

					var pid = LaunchApplicationInSimulatorInternal (cfg);
					// A non-positive pid means every attempt failed. The event is still set so the
					// wait below ends, and neither OnLaunched nor OnExited is raised.
					if (pid <= 0) {
						stopped.Set ();
						return;
					}

					cfg.OnLaunched (null, cfg.BundleIdentifier ?? cfg.AppBundle.BundleIdentifier, pid);

					// Polls once per second, so OnExited follows the real exit by up to about a
					// second.
					await PollForTerminationAsync (pid, TimeSpan.FromSeconds (1));
					LoggingService.LogInfo ("Simulated process has exited.");
					cfg.OnExited (null);

					stopped.Set ();
				} catch (Exception e) {
					failure = e;
				} finally {
					stopped.Set ();
				}
			});

			while (!stopped.WaitOne (0)) {
				NSRunLoop.Main.RunUntil (NSRunLoop.NSDefaultRunLoopMode, NSDate.FromTimeIntervalSinceNow (0.1));
			}

			stopped.Dispose ();
			if (failure != null)
				ExceptionDispatchInfo.Capture (failure).Throw ();
		}

		/// <summary>
		/// Posts a distributed notification named after the simulator's bundle identifier plus
		/// .sendApplicationEvent. It carries the event type, and the pid as both applicationPID and
		/// operationUUID. For example, pid 4321 gives the string "4321" for both keys, formatted
		/// with the invariant culture.
		/// </summary>
		public static void NotifyBackgroundFetchEvent (SimDevice device, int pid)
		{
			LoggingService.LogInfo ($"Notifying background fetch event on device '{device.DescriptiveName}' for pid {pid}");

			var center = NSDistributedNotificationCenter.DefaultCenter;
			var simId = IPhoneSimulatorApplication.GetSimulatorBundleId (device);

			using (var val = NSDictionary.FromObjectsAndKeys (new NSObject [] { (NSString) "applicationEventBackgroundFetch", (NSString) pid.ToString (CultureInfo.InvariantCulture), (NSString) pid.ToString (CultureInfo.InvariantCulture) }, new NSObject [] { (NSString) "applicationEventType", (NSString) "applicationPID", (NSString) "operationUUID" })) {
				var dummy = new NSString ();
				dummy.Dispose ();
				var notification = NSNotification.FromName (simId + ".sendApplicationEvent", dummy, val);
				center.PostNotification (notification);
			}
		}

		/// <summary>
		/// Returns the Gizmo of the first available pair in the default set whose Companion UDID
		/// matches this device's, or null when no pair has it as Companion.
		/// </summary>
		static SimDevice FindWatchAppForDevice (SimDevice device)
		{
			SimDeviceSet set = SimDeviceSet.DefaultSet;
			foreach (SimDevicePair pair in set.AvailableDevicePairs) {
				if (pair.Companion.UDID.AsString () == device.UDID.AsString ())
					return pair.Gizmo;
			}
			return null;
		}

		/// <summary>
		/// Completes only when evt returns true. Evt is checked on a repeating NSTimer scheduled on
		/// the current thread's run loop, every interval. The callback that sets the result also
		/// invalidates the timer, so it fires no more. If evt stays false the task never completes.
		/// </summary>
		static async Task PollForEvent (Func<bool> evt, TimeSpan interval)
		{
			TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool> ();

			NSTimer timer = null;
			timer = NSTimer.CreateRepeatingScheduledTimer (interval.TotalSeconds, (v2) => {
				if (evt ()) {
					tcs.SetResult (true);
					timer.Invalidate ();
					timer.Dispose ();
				}
			});

			await tcs.Task;
		}

		/// <summary>
		/// GetProcessById throws for a pid with no running process. That is taken as already
		/// exited, and the method returns at once.
		/// </summary>
		static async Task PollForTerminationAsync (int pid, TimeSpan interval)
		{
			Process process = null;
			try {
				process = Process.GetProcessById (pid);
			} catch {
				// can ignore this, it means the process has already exited.
				return;
			}
			await PollForEvent (() => process.HasExited, interval);
		}

		/// <summary>
		/// Per-attempt wait, in milliseconds, for IterateWithTimeout.
		/// </summary>
		const int DEFAULT_TIMEOUT = 250; // ms
		const int DEFAULT_ATTEMPTS = 10;
		/// <summary>
		/// Shared by the simulator launch retries and the watch launch retries.
		/// </summary>
		const int MAX_LAUNCH_ATTEMPTS = 10;

		/// <summary>
		/// Calls func until it reports success, returning its value, or throws
		/// FailedToExecuteWithTimeout after the last attempt. Before each retry the thread sleeps
		/// the next attempt number in seconds: 2 s before attempt 2, 3 s before attempt 3. With the
		/// default 10 attempts that is at most 2+3+…+10 = 54 s. Timeout appears here only in log
		/// text.
		/// </summary>
		static T IterateWithTimeoutImpl<T> (Func<Tuple<bool, T>> func, string name, int timeout, int attempts)
		{
			int attemptNum = 1;
			do {
				LoggingService.LogInfo ("Executing '{0}' attempt #{1}/{2}", name, attemptNum, attempts);
				var result = func ();
				if (result.Item1) {
					LoggingService.LogInfo ("Completed '{0}' after {1}/{2} attempt(s).", name, attemptNum, attempts);
					return result.Item2;
				}
				if (attemptNum < attempts) {
					LoggingService.LogInfo ("Could not '{0}': timed out (attempt #{1}/{2}) after {3} ms. Trying again.", name, attemptNum, attempts, timeout);
					attemptNum++;
					Thread.Sleep (TimeSpan.FromSeconds (attemptNum));
				} else {
					throw new HostingException (HostingResult.FailedToExecuteWithTimeout, string.Format ("Could not '{0}': timed out after {1} attempts. Please try again.", name, attempts));
				}
			} while (true);
		}

		/// <summary>
		/// Each attempt starts a fresh task and blocks up to timeout ms for it. On success the task
		/// itself is returned for the caller to await. A task that misses the window keeps running
		/// on its own while the next attempt starts another.
		/// </summary>
		internal static Task<T> IterateWithTimeout<T> (Func<Task<T>> func, string name, int timeout = DEFAULT_TIMEOUT, int attempts = DEFAULT_ATTEMPTS)
		{
			return IterateWithTimeoutImpl (() => {
				var task = func ();
				var result = Task.WhenAny (task, Task.Delay (timeout)).Result == task;
				return new Tuple<bool, Task<T>> (result, task);
			} , name, timeout, attempts);
		}

		/// <summary>
		/// Same as the generic overload, for tasks without a result.
		/// </summary>
		internal static Task IterateWithTimeout (Func<Task> func, string name, int timeout = DEFAULT_TIMEOUT, int attempts = DEFAULT_ATTEMPTS)
		{
			return IterateWithTimeoutImpl (() => {
				var task = func ();
				var result = Task.WhenAny (task, Task.Delay (timeout)).Result == task;
				return new Tuple<bool, Task> (result, task);
			} , name, timeout, attempts);
		}

		/// <summary>
		/// Accepts either side of a pair. A watch device moves into cfg.WatchDevice and its
		/// container phone becomes cfg.Device, while a phone looks up its paired watch; either
		/// lookup returning null throws. The launch runs on a worker task while this thread runs
		/// the main run loop until that task ends, which is after the app exits and the watch app
		/// is killed.
		/// </summary>
		public static void LaunchWatchApplicationInSimulator (IPhoneLaunchConfiguration cfg)
		{
			var exited = new ManualResetEvent (false);

			if (!cfg.AppBundle.IsWatchOSApp)
				throw new ArgumentException ("Can only launch WatchOS apps.", "cfg");

			if (cfg.Device.DeviceFamily == AppleDeviceFamily.Watch) {
				cfg.WatchDevice = cfg.Device;
				cfg.Device = cfg.WatchDevice.GetContainerDevice ();
				if (cfg.Device == null)
					throw new HostingException (HostingResult.CouldNotFindPairedDevice, "Could not find a paired iPhone device for the Watch '{0}' ({1})", cfg.WatchDevice.Name, cfg.WatchDevice.Udid);
			} else {
				cfg.WatchDevice = cfg.Device.GetWatchDevice ();
				if (cfg.WatchDevice == null)
					throw new HostingException (HostingResult.CouldNotFindPairedWatchDevice, "Could not find a paired Watch device for the iPhone '{0}' ({1})", cfg.Device.Name, cfg.Device.Udid);
			}

			var watchDevice = cfg.WatchDevice;
			LoggingService.LogInfo ("The paired device for '{0}' is '{1}'.", cfg.Device.Name, watchDevice.Name);

			// We need to end up on the main thread to launch, so let's run all this on a worker thread, which will 
			// continue to the main thread when done.
			var launchingTask = Task.Run (async delegate {

				// Both simulators are prepared, started and shown before the installation notice
				// and the install.
				await MacServices.DisableSimulatorWatchdogsAsync ((SimDevice) cfg.Device);
				await MacServices.DisableSimulatorWatchdogsAsync ((SimDevice) watchDevice);

				await IPhoneSimulatorApplication.LaunchAsync ((SimDevice) cfg.Device);
				await IPhoneSimulatorApplication.LaunchAsync ((SimDevice) watchDevice);
				await IPhoneSimulatorApplication.SelectDeviceAsync ((SimDevice) cfg.Device); // show the simulator window
				await IPhoneSimulatorApplication.SelectDeviceAsync ((SimDevice) watchDevice); // show the simulator window

				// Retried with the defaults, so each attempt gets 250 ms to obtain the instruments
				// server.
				await IterateWithTimeout (() => NotifyWatchInstallationAsync (cfg.Device, cfg.AppBundle.BundleIdentifier), "Send installation notification");
				
				// Now install the app to the phone, since the watch extension will follow along to the watch.
				InstallApplicationInSimulator ((SimDevice) cfg.Device, cfg.AppBundle.ContainerBundle.BundlePath);

				MacServices.PrepareAppLaunch (cfg.Environment);

				// The watch app is terminated before exited is set, so the worker task ends only
				// after the kill request completes.
				EventHandler onExited = async (object sender, EventArgs ea) =>
				{
					try {
						await MacServices.KillWatchAppAsync (cfg.Device.GetContainerDevice (), cfg.AppBundle);
					} catch (Exception e) {
						LoggingService.LogError ("Could not kill the watch app: {0}", e);
					}
					exited.Set ();
				};
				cfg.Exited += onExited;

				await LaunchWatchOSAppAsync (cfg);

				// Blocks the worker thread until onExited has run, keeping launchingTask, and so
				// the run loop pumping below, alive for the whole session.
				exited.WaitOne ();
			});
			// The calling thread keeps running the main run loop until the worker task finishes.
			NSRunLoop.Main.RunUntilTaskCompletion (launchingTask);
			exited.Dispose ();
		}

		/// <summary>
		/// Resolves both sides of the pair from cfg.Device, stores the phone as Device and the
		/// watch as WatchDevice, then follows the device launch path.
		/// </summary>
		public static async Task LaunchWatchApplicationOnDeviceAsync (IPhoneLaunchConfiguration cfg)
		{
			var containerDevice = await cfg.Device.GetContainerDeviceAsync ();
			var watchDevice = await cfg.Device.GetWatchDeviceAsync ();
			cfg.Device = containerDevice;
			cfg.WatchDevice = watchDevice;

			LoggingService.LogInfo ("The paired device for '{0}' is '{1}'.", containerDevice.Name, watchDevice.Name);

			await LaunchWatchOSAppAsync (cfg);
		}

		/// <summary>
		/// Starts a simulator session for the device and reports through the callbacks, either of
		/// which may be null. The delegate is retained by hand so it outlives this method, and its
		/// Ended handler releases it. A request that fails immediately throws
		/// CouldNotLaunchSimulator with the NSError.
		/// </summary>
		public static void OpenSimulator (SimDevice device, Action<bool, NSError> started, Action<NSError> ended)
		{
			var del = new IPhoneSimulatorSessionDelegate ();
			del.DangerousRetain (); // We never release this
			del.Started += delegate (DTiPhoneSimulatorSession session2, Boolean started2, NSError error2) {
				if (started != null) {
					started (started2, error2);
				}
			};
			del.Ended += delegate (DTiPhoneSimulatorSession session2, NSError error2) {
				if (ended != null) {
					ended (error2);
				}
				del.DangerousRelease (); // Release ourselves when done
			};

			IntPtr errorPtr;
			var session = new DTiPhoneSimulatorSession ();
			session.Delegate = del;

			var sconfig = new DTiPhoneSimulatorSessionConfig ();
			sconfig.SimDevice = device;
			sconfig.SimRuntime = device.SimRuntime;

			if (!session.RequestStartWithConfig (sconfig, 0, out errorPtr))
				throw new HostingException (HostingResult.CouldNotLaunchSimulator, "Could not launch the simulator '{0}': {1}", device, Runtime.GetNSObject<NSError> (errorPtr));
		}

		/// <summary>
		/// Writes the line __XAMARIN_DEBUG_PORT__=&lt;port&gt; as ASCII into a 1024-byte segment
		/// keyed by ftok on a fixed path with id 0, so a reader using the same path and id finds
		/// it. For example, port 10000 gives 29 bytes. Each failing step logs and returns without
		/// throwing, so a launch continues without the segment.
		/// </summary>
		static unsafe void CreateDebugConfigurationSharedMemory (int port)
		{
			var shared_memory_string = string.Format ("__XAMARIN_DEBUG_PORT__={0}\n", port);

			LoggingService.LogInfo ($"Creating shared memory for:\n{shared_memory_string}");

			var shared_memory_data = Encoding.ASCII.GetBytes (shared_memory_string);

			// ftok needs the named file to exist; it returns -1 otherwise.
			var key = ftok ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current/bin/mtouch", 0);
			if (key == -1) {
				LoggingService.LogWarning ("Could not create shared memory token: {0}", Marshal.PtrToStringAuto (strerror (Marshal.GetLastWin32Error ())));
				return;
			}

			LoggingService.LogInfo ($"Created shared memory token: {key}");

			const int persmission = 1000;
			var shared_memory_id = shmget (key, 1024, persmission);
			if (shared_memory_id == -1) {
				LoggingService.LogInfo ("Could not create shared memory identifier: {0}", Marshal.PtrToStringAuto (strerror (Marshal.GetLastWin32Error ())));
				return;
			}

			LoggingService.LogInfo ($"Created shared memory id: {shared_memory_id}");

			IntPtr shared_memory = shmat (shared_memory_id, IntPtr.Zero, 0);
			if (shared_memory == IntPtr.Zero || shared_memory == new IntPtr (-1)) {
				LoggingService.LogInfo ("Could not map shared memory: {0}", Marshal.PtrToStringAuto (strerror (Marshal.GetLastWin32Error ())));
				return;
			}

			LoggingService.LogInfo ("Mapped shared memory: 0x{0} for key {1} and id {2}", shared_memory.ToString ("x"), key, shared_memory_id);

			// Zeroing all 128 eight-byte words first ensures no text from an earlier, longer
			// string remains after the new one.
			long *shared_memory_ptr = (long *) (void *) shared_memory;
			for (int i = 0; i < 1024 / 8; i++)
				*shared_memory_ptr++ = 0;

			// At most 1023 bytes are copied, so the last byte stays zero and the text always ends
			// in a terminator.
			Marshal.Copy (shared_memory_data, 0, shared_memory, Math.Min (shared_memory_data.Length, 1024 - 1));

			// Detaching leaves the segment and its contents in place for a reader.
			shmdt (shared_memory);
		}

		/// <summary>
		/// Runs PTrace.AttachAndContinueLoop for the pid on a background thread. This call returns
		/// at once, and the thread does not keep the process alive.
		/// </summary>
		public static void FakeNativeDebugger (int pid)
		{
			var thread = new Thread ((obj) => {
				PTrace.AttachAndContinueLoop ((int) obj);
			});
			thread.IsBackground = true;
			thread.Start (pid);
		}

		/// <summary>
		/// Makes sure the springboard and frontboard plists under the device's Library/Preferences
		/// hold all six watchdog scale keys as numbers of at least 100. A missing folder or file, a
		/// missing key, a non-number or a value below 100 marks a rewrite. Only then is the
		/// simulator shut down, unless its state is Shutdown. Every key in both files is then set
		/// to 100.0, keeping the files' other entries.
		/// </summary>
		public static async Task DisableSimulatorWatchdogsAsync (SimDevice device)
		{
			bool needsWrite = false;
			string preferences_path = Path.Combine (device.DataPath, "Library", "Preferences");
			string springboard_path = Path.Combine (preferences_path, "com.apple.springboard.plist");
			string frontboard_path = Path.Combine (preferences_path, "com.apple.frontboard.plist");
			string [] plists = new string [] { springboard_path, frontboard_path };
			string [] keys = new string [] {
				"FBLaunchWatchdogScale",
				"FBLaunchWatchdogFirstPartyScale",
				"FBLaunchWatchdogResumeScale",
				"FBLaunchWatchdogScaleOverride",
				"FBLaunchWatchdogFirstPartyScaleOverride",
				"FBLaunchWatchdogResumeScaleOverride"
			};

			// If the Library/Preferences folder doesn't exist, we obviously need to write the plist settings.
			if (!Directory.Exists (preferences_path)) {
				Directory.CreateDirectory (preferences_path);
				needsWrite = true;
			}

			foreach (var plist in plists) {
				if (!File.Exists (plist)) {
					// If the plist file doesn't exist, we obviously need to write the plist settings.
					needsWrite = true;
					break;
				}

				var dict = PDictionary.FromFile (plist);
				// A problem in one file stops that file's key check. The outer loop still goes on
				// to the next file, which changes only the log line.
				foreach (var key in keys) {
					PObject obj;
					if (!dict.TryGetValue (key, out obj)) {
						// If one of the watchdog scale settings is missing, we need to write the plist settings.
						needsWrite = true;
						break;
					}
					var integer = obj as PNumber;
					var real = obj as PReal;
					if (integer == null && real == null) {
						// If one of the watchdog scale objects exist, but it isn't a number, we need to write the plist settings.
						needsWrite = true;
						break;
					}

					// For example, scales of 100 or 150 pass, while 1 or 99.5 cause a rewrite.
					if ((integer != null && integer.Value < 100) || (real != null && real.Value < 100)) {
						// If the setting of one of the watchdogs scales is too low, we need to write the plist settings.
						needsWrite = true;
						break;
					}
				}
			}

			if (needsWrite) {
				LoggingService.LogInfo ($"Simulator watchdogs are not disabled for '{device.DescriptiveName}'.");
			} else {
				LoggingService.LogInfo ($"Simulator watchdogs are already disabled for '{device.DescriptiveName}'.");
			}

			if (needsWrite) {
				// mutate the data files behind the simulator's back.
				// We must shut down the simulator before modifying plist files, otherwise
				// the sim gets confused as the bindings it has open belong to other inodes
				// on other days.

				if (device.StateString != "Shutdown") {
					LoggingService.LogInfo ($"Shutting down simulator...");
					IntPtr errptr;
					device.Shutdown (out errptr);
					await IPhoneSimulatorApplication.TerminateRunningSimulatorsAsync (device);
				}

				// Both files are rewritten, even when only one of them failed the check.
				foreach (var plist in plists) {
					PDictionary dict;
					if (File.Exists (plist)) {
						dict = PDictionary.FromFile (plist);
					} else {
						dict = new PDictionary ();
					}
					foreach (var key in keys)
						dict [key] = new PReal (100);
					dict.Save (plist, true);
				}

				LoggingService.LogInfo ($"Successfully disabled simulator watchdogs for '{device.DescriptiveName}'.");
			}
		}

		internal static void RunMainLoopUntil (ManualResetEvent evt)
		{
			NSRunLoop.Main.RunUntilEvent (evt, null);
		}

		/// <summary>
		/// Defers action to a later pass of the main run loop through a zero-interval timer, so
		/// this call returns before action runs.
		/// </summary>
		internal static void InvokeOnRunLoop (Action action)
		{
			CreateScheduledTimer (TimeSpan.Zero, action); // Use an NSTimer to invoke on the run loop
		}

		/// <summary>
		/// The one-shot timer disposes itself before running action, and is added in the common
		/// modes, so it also fires while the loop runs in any other common mode.
		/// </summary>
		internal static void CreateScheduledTimer (TimeSpan interval, Action action)
		{
			NSTimer timer = null;
			timer = NSTimer.CreateTimer (interval, (v) => {
				timer.Dispose ();

				action ();
			});

			NSRunLoop.Main.AddTimer (timer, NSRunLoop.NSRunLoopCommonModes);
		}

		// When the function returns true, it will be scheduled again. When it returns false, the timer will be cancelled.
		internal static void CreateRepeatingScheduledTimer (TimeSpan interval, Func<bool> action)
		{
			// Timer is captured by the callback so it can invalidate itself the first time action
			// returns false.
			NSTimer timer = null;
			timer = NSTimer.CreateRepeatingTimer (interval, (v) => {
				if (!action ()) {
					timer.Invalidate ();
					timer.Dispose ();
				}
			});

			NSRunLoop.Main.AddTimer (timer, NSRunLoop.NSRunLoopCommonModes);
		}

		/// <summary>
		/// Behaves the same as CreateRepeatingScheduledTimer: action runs every interval on the
		/// main run loop, in the common modes, until it returns false.
		/// </summary>
		internal static void InvokeRepeatedlyOnMainLoop (TimeSpan interval, Func<bool> action)
		{
			NSTimer timer = null;
			timer = NSTimer.CreateRepeatingTimer (interval, (v) => {
				if (!action ()) {
					timer.Invalidate ();
					timer.Dispose ();
				}
			});

			NSRunLoop.Main.AddTimer (timer, NSRunLoop.NSRunLoopCommonModes);
		}

		/// <summary>
		/// An empty or null path completes at once without calling getInstruments. Otherwise the
		/// task completes when the provider's callback reports it is serving assets from appPath.
		/// </summary>
		internal static Task LaunchAssetsProviderAsync (Func<DTXConnection> getInstruments, string appPath)
		{
			var tcs = new TaskCompletionSource<bool> ();

			if (string.IsNullOrEmpty (appPath)) {
				return Task.FromResult (true);
			} else {
				LoggingService.LogInfo ("Starting assets provider service");
				DTAssetProviderService.BeginProvidingAssetsForLocalApplication (new NSString (appPath), getInstruments (), () => {
					LoggingService.LogInfo ("Serving assets from {0}", appPath);
					tcs.SetResult (true);
				});
			}

			return tcs.Task;
		}

		/// <summary>
		/// Filters the full target list by each device's Supports check against the minimum
		/// version, device types and features.
		/// </summary>
		public static IEnumerable<SimDevice> GetSimulatorTargets (IPhoneSdkVersion minVersion, IPhoneDeviceType supportedDevices, IOSSimulatorFeatures requiredFeatures = IOSSimulatorFeatures.Default)
		{
			return GetSimulatorTargets ().Where<SimDevice> (t => t.Supports (minVersion, supportedDevices, requiredFeatures));
		}

		/// <summary>
		/// Serializes reading the default device set and writing the pairing links in
		/// GetSimulatorTargets.
		/// </summary>
		static object mutex = new object ();

		/// <summary>
		/// Collects available devices by Udid. Each available pair whose Companion and Gizmo are
		/// both in that collection is linked through PairedWatch and PairedPhone. Being an
		/// iterator, nothing runs until enumeration begins. Results are yielded after the lock is
		/// released, and a null device set yields nothing.
		/// </summary>
		public static IEnumerable<SimDevice> GetSimulatorTargets ()
		{
			Dictionary<string, SimDevice> simulators = new Dictionary<string, SimDevice> ();

			lock (mutex) {
				var deviceSet = GetDefaultDeviceSet ();
				if (deviceSet == null)
					yield break;

				foreach (var device in deviceSet.AvailableDevices)
					simulators.Add (device.Udid, device);

				foreach (var pair in deviceSet.AvailableDevicePairs) {
					SimDevice simulator;
					if (!simulators.TryGetValue (pair.Companion.Udid, out simulator))
						continue;

					SimDevice watch;
					if (!simulators.TryGetValue (pair.Gizmo.Udid, out watch))
						continue;

					simulator.PairedWatch = watch;
					watch.PairedPhone = simulator;
				}
			}

			foreach (var target in simulators)
				yield return target.Value;
		}

		/// <summary>
		/// Sends sharedServiceContextForDeveloperDir:error: to SimServiceContext for the current
		/// developer root and releases the temporary native string right after. A zero result
		/// throws CouldNotGetServiceContext with the NSError, or with null when none was returned.
		/// </summary>
		internal static IntPtr GetDefaultContext()
		{
			var outError = IntPtr.Zero;
			var nsDevRoot = Foundation.NSString.CreateNative(AppleSdkSettings.DeveloperRoot);
			var ctx = CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr_ref_IntPtr (new Class ("SimServiceContext").Handle, Selector.GetHandle ("sharedServiceContextForDeveloperDir:error:"), nsDevRoot, ref outError);
			Foundation.NSString.ReleaseNative(nsDevRoot);

			if (ctx == IntPtr.Zero)
			{
				var error = outError != IntPtr.Zero ? Runtime.GetNSObject<Foundation.NSError> (outError) : null;
				throw new HostingException (HostingResult.CouldNotGetServiceContext, "Could not get shared SimServiceContext: {0}", error);
			}

			return ctx;
		}

		/// <summary>
		/// Xcode 8 and newer read the set from the shared service context; older versions use
		/// SimDeviceSet.DefaultSet. On the newer path a nil set is logged and returned as null,
		/// which GetSimulatorTargets treats as no devices.
		/// </summary>
		internal static SimDeviceSet GetDefaultDeviceSet ()
		{
			if (AppleSdkSettings.XcodeVersion.Major >= 8) {
				var err = IntPtr.Zero;
				var serviceContext = GetDefaultContext ();
				var device_set = Runtime.GetNSObject<SimDeviceSet> (CoreSimulator.Messaging.IntPtr_objc_msgSend_ref_IntPtr (serviceContext, Selector.GetHandle ("defaultDeviceSetWithError:"), ref err));
				if (device_set == null) {
					var error = err != IntPtr.Zero ? Runtime.GetNSObject<Foundation.NSError> (err) : null;
					LoggingService.LogError ("Could not get default device set for context: {0}", error);
				}
				return device_set;
			} else {
				return SimDeviceSet.DefaultSet;
			}
		}
	}

}
