/*
 * Finds, starts, selects and stops the macOS Simulator app that matches a simulator device's
 * product family. The family decides both the bundle id used to find running copies and the bundle
 * path under the developer root; an unknown family throws code 19. LaunchAsync returns early when
 * a matching copy is already running, and otherwise launches a fresh session and waits for the
 * workspace launch notification. SelectDeviceAsync posts start-session notifications at growing
 * delays while a 0.1 second timer polls the device, completing once its state reads "Booted".
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Foundation;
using AppKit;
using ObjCRuntime;
using Mono.Unix;

namespace Xamarin.MacDev
{
	public class IPhoneSimulatorApplication
	{
		internal static string GetSimulatorBundleId (SimDevice device)
		{
			// iPad, iPhone and Apple TV share one bundle id, so lookups by id cannot tell these
			// three families apart.
			switch (device.DeviceType.ProductFamilyId) {
			case AppleDeviceFamily.IPad:
			case AppleDeviceFamily.IPhone:
			case AppleDeviceFamily.AppleTV:
				return "com.apple.iphonesimulator";
			case AppleDeviceFamily.AppleWatch:
				return "com.apple.watchsimulator";
			}

			throw new HostingException (19, "Unknown device family '{0}' ({1}) for device '{2}'",
				device.DeviceType.ProductFamilyId, device.DeviceType.ProductFamily, device.DescriptiveName);
		}

		public static bool IsSimulatorRunning (SimDevice device)
		{
			var path = GetSimulatorBundlePath (device);
			// A missing bundle directory counts as not running, without checking running apps.
			if (!Directory.Exists (path))
				return false;

			// Both paths are symlink-resolved and compared case-insensitively, so a symlinked
			// developer root still matches the running copy.
			path = (string)((NSString)path).ResolveSymlinksInPath ();

			var apps = NSRunningApplication.GetRunningApplications (GetSimulatorBundleId (device));
			foreach (var app in apps) {
				var runningPath = (string)((NSString)app.BundleUrl.Path).ResolveSymlinksInPath ();

				if (!string.Equals (runningPath, path, StringComparison.OrdinalIgnoreCase))
					continue;

				return true;
			}

			return false;
		}

		public static async Task TerminateRunningSimulatorsAsync (SimDevice device)
		{
			// Every running app with the family's bundle id is force-terminated, so an iPhone
			// device also stops simulators started for iPad or Apple TV.
			var sims = NSRunningApplication.GetRunningApplications (GetSimulatorBundleId (device));
			foreach (var sim in sims)
				sim.ForceTerminate ();

			if (sims.Length == 0)
				return;

			var tcs = new TaskCompletionSource<bool> ();
			
			// The task completes only after the run loop has executed this queued callback.
			MacServices.InvokeOnRunLoop (() => tcs.SetResult (true));
			
			await tcs.Task;
		}

		public static string GetSimulatorBundlePath (SimDevice device)
		{
			switch (device.DeviceType.ProductFamilyId) {
			case AppleDeviceFamily.IPad:
			case AppleDeviceFamily.IPhone:
				return IOSSimulatorBundlePath;
			case AppleDeviceFamily.AppleWatch:
				return WatchSimulatorBundlePath;
			case AppleDeviceFamily.AppleTV:
				return TVSimulatorBundlePath;
			default:
				throw new HostingException (19, "Unknown device family '{0}' ({1}) for device '{2}'",
					device.DeviceType.ProductFamilyId, device.DeviceType.ProductFamily, device.DescriptiveName);
			}
		}

		public static string IOSSimulatorBundlePath {
			get { return Path.Combine (AppleSdkSettings.DeveloperRoot, "Applications", "Simulator.app"); }
		}

		public static string WatchSimulatorBundlePath {
			get { return Path.Combine (AppleSdkSettings.DeveloperRoot, "Applications", "Simulator (Watch).app"); }
		}
		
		public static string TVSimulatorBundlePath {
			get {
				// Apple TV devices use the same Simulator.app as iPhone and iPad.
				return IOSSimulatorBundlePath;
			}
		}

		public static async Task LaunchAsync (SimDevice device)
		{
			var center = (NSDistributedNotificationCenter) NSDistributedNotificationCenter.DefaultCenter;
			var simulatorBundleId = GetSimulatorBundleId (device);

			NSObject launchObserver = null;
			NSError error = null;

			if (IsSimulatorRunning (device)) {
				LoggingService.LogInfo ("Simulator application is already running.");
				return;
			}

			var url = NSUrl.FromFilename (GetSimulatorBundlePath (device));
			var configuration = new NSMutableDictionary ();
			// The AppKit launch-arguments key is read from the framework at runtime by symbol
			// name.
			var NSWorkspaceLaunchConfigurationArguments = (NSString) Runtime.GetNSObject (Dlfcn.GetIntPtr (Dlfcn.dlopen ("/System/Library/Frameworks/AppKit.framework/AppKit", 0), "NSWorkspaceLaunchConfigurationArguments"));

			// Always start a new simulator session.
			configuration.Add (NSWorkspaceLaunchConfigurationArguments, NSArray.FromStrings ("-SessionOnLaunch", "NO"));

			var tcs = new TaskCompletionSource<bool> ();
			int counter = 0;

			// The observer is registered before the launch so the launch notification cannot be
			// missed.
			launchObserver = NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver ((NSString) "NSWorkspaceDidLaunchApplicationNotification", v => {
				NSObject pr;
				if (v != null && v.UserInfo != null && v.UserInfo.TryGetValue ((NSString)"NSApplicationBundleIdentifier", out pr)) {
					if (pr.ToString () != simulatorBundleId)
						return;

					// Only the first matching notification completes the task; a second SetResult
					// on the same source would throw InvalidOperationException.
					if (Interlocked.Increment (ref counter) == 1) {
						// Sometimes the observer is called twice with the simulator bundle ID...
						// We only need it once.

						LoggingService.LogInfo ("Simulator application '{0}' launched.", simulatorBundleId);
						tcs.SetResult (true);
					}

					// The observer is disposed on a matching notification, so it does not keep
					// receiving launches of other apps.
					launchObserver.Dispose ();
				}
			});

			LoggingService.LogInfo ("Launching simulator application '{0}'", simulatorBundleId);

			var app = NSWorkspace.SharedWorkspace.LaunchApplication (url, NSWorkspaceLaunchOptions.Default, configuration, error);
			if (app == null) {
				NSWorkspace.SharedWorkspace.NotificationCenter.RemoveObserver (launchObserver);
				throw new HostingException (18, "Could not launch the simulator application: {0}", error == null ? "unknown" : error.ToString ());
			}

			// There is no timeout here; the await lasts until a matching launch notification
			// arrives.
			await tcs.Task;
		}

		public static Task LaunchAssetsProviderAsync (SimDevice device, string appPath)
		{
			return MacServices.LaunchAssetsProviderAsync (
				() => device.GetPrimaryInstrumentsServer (),
				appPath
			);
		}
		
		public static async Task SelectDeviceAsync (SimDevice device)
		{
			var tcs = new TaskCompletionSource<bool> ();
			var center = (NSDistributedNotificationCenter) NSDistributedNotificationCenter.DefaultCenter;

			// The timer callback returns true to keep polling every 0.1 seconds and false to stop
			// once the device is booted.
			MacServices.CreateRepeatingScheduledTimer (TimeSpan.FromSeconds (0.1),
			                                           () => {
				                                           if (device.StateString != "Booted") {
					                                           LoggingService.LogInfo("Simulator device '{0}' (UDID: {1})'s state is now: {2}.", device.DescriptiveName, device.Udid, device.StateString);
					                                           return true;
				                                           }
				
				                                           LoggingService.LogInfo("Simulator device '{0}' (UDID: {1}) booted and selection completed.", device.DescriptiveName, device.Udid);
				                                           tcs.SetResult(true);
				                                           return false;
			                                           });
			
			// The notification is sent up to 10 times until the device boots.
			
			SendStartSessionNotification (device, 1, 10, tcs.Task);

			await tcs.Task;
		}

		/// <summary>
		/// Attempt n waits n seconds before scheduling attempt n+1. With 10 attempts the tenth is
		/// posted 1+2+…+9 = 45 seconds after the first, and the chain stops as soon as the task
		/// completes.
		/// </summary>
		static void SendStartSessionNotification (SimDevice device, int attempt, int attempts, Task untilTaskIsCompleted)
		{
			// After attempt 10 one more timer fires with attempt 11, and this check ends the
			// chain.
			if (untilTaskIsCompleted.IsCompleted || attempt > attempts)
				return;
			
			LoggingService.LogInfo ("Selecting simulator device '{0}' (UDID: {1}), attempt #{2}/{3}", device.DescriptiveName, device.Udid, attempt, attempts);
			
			SendStartSessionNotification (device);
			
			MacServices.CreateScheduledTimer (TimeSpan.FromSeconds (attempt), () => {
				SendStartSessionNotification (device, attempt + 1, attempts, untilTaskIsCompleted);
			});
		}
		
		static void SendStartSessionNotification (SimDevice device)
		{
			var center = (NSDistributedNotificationCenter) NSDistributedNotificationCenter.DefaultCenter;
			var simulatorBundleId = GetSimulatorBundleId (device);

			// The device UDID travels in the notification's userInfo under the deviceUDID key.
			using (var d = NSDictionary.FromObjectAndKey ((NSString) device.UDID.AsString (), new NSString ("deviceUDID"))) {
				var obj = new NSString ();
				obj.Dispose ();
				// The name is the bundle id plus ".startSession", for example
				// "com.apple.watchsimulator.startSession" for a watch device.
				var notification = NSNotification.FromName (simulatorBundleId + ".startSession", obj, d);
				center.PostNotification (notification);
			}
		}
	}
}
