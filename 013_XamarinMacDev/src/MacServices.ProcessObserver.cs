/*
 * Receives the DTX callbacks of a watch launch. Initialize builds two Objective-C protocols at run
 * time, each inheriting DTXAllowedRPC and declaring the selectors exported below, and adds them to
 * this class. When the XPC service is observed, the instance reports the pid, may start lldb, and
 * becomes the processcontrol dispatch target before asking it to watch that pid. The pid's death
 * then reaches PidDied, which raises OnExited.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using CoreSimulator;
using Foundation;
using ObjCRuntime;
using CoreGraphics;

namespace Xamarin.MacDev {
	public static partial class MacServices
	{
		internal class ProcessObserver : NSObject
		{
			[DllImport ("/usr/lib/libobjc.dylib")]
			static extern void protocol_addProtocol (IntPtr protocol, IntPtr addition);

			[return: MarshalAs (UnmanagedType.I1)]
			[DllImport ("/usr/lib/libobjc.dylib")]
			static extern bool class_addProtocol (IntPtr cls, IntPtr protocol);

			[DllImport ("/usr/lib/libobjc.dylib")]
			static extern IntPtr objc_getProtocol (string protocol);

			[DllImport ("/usr/lib/libobjc.dylib")]
			static extern void objc_registerProtocol (IntPtr protocol);

			[DllImport ("/usr/lib/libobjc.dylib")]
			static extern IntPtr objc_allocateProtocol (string name);

			[DllImport ("/usr/lib/libobjc.dylib")]
			static extern void protocol_addMethodDescription (IntPtr protocol, IntPtr nameSelector, string signature, bool isRequired, bool isInstance);

			/// <summary>
			/// Runs its work once. Initialized is set only after both protocols are added, so a
			/// missing base protocol leaves it false and a later call tries again.
			/// </summary>
			public static void Initialize ()
			{
				if (initialized)
					return;

				var cls = Class.GetHandle (typeof (ProcessObserver));

				var baseProtocol = objc_getProtocol ("DTXAllowedRPC");
				if (baseProtocol == IntPtr.Zero) {
					LoggingService.LogWarning ("Could not find the 'DTXAllowedRPC' protocol. This likely means an new and/or unsupported Xcode version is selected.");
					return;
				}

				var xpcProtocol = objc_allocateProtocol ("XamarinXPCProtocol");
				protocol_addProtocol (xpcProtocol, baseProtocol);
				protocol_addMethodDescription (xpcProtocol, Selector.GetHandle ("xpcServiceObserved:withProcessIdentifier:requestedByProcess:options:"), "v@:@ii@", true, true);
				protocol_addMethodDescription (xpcProtocol, Selector.GetHandle ("outputReceived:fromProcess:atTime:"), "v@:@iQ", true, true);
				objc_registerProtocol (xpcProtocol);
				class_addProtocol (cls, xpcProtocol);

				var ctrlProtocol = objc_allocateProtocol ("XamarinProcessControlProtocol");
				protocol_addProtocol (ctrlProtocol, baseProtocol);
				protocol_addMethodDescription (ctrlProtocol, Selector.GetHandle ("pidDiedCallback:"), "v@:@", true, true);
				objc_registerProtocol (ctrlProtocol);
				class_addProtocol (cls, ctrlProtocol);

				initialized = true;
			}

			public IPhoneLaunchConfiguration Config;
			static bool initialized = false;
			public DTXChannel ProcessControl;
			public string StdOutPath;

			[Export ("outputReceived:fromProcess:atTime:")]
			public void OutputReceived (NSString str, int pid, long atTime)
			{
				// Each callback appends its text to StdOutPath when one is set; otherwise it goes
				// to the console.
				if (!string.IsNullOrEmpty (StdOutPath)) {
					File.AppendAllText (StdOutPath, str);
				} else {
					// Send it to stdout
					Console.Write ((string) str);
				}
			}

			[Export ("xpcServiceObserved:withProcessIdentifier:requestedByProcess:options:")]
			public void XpcServiceObserved (NSObject obj, int pid, int requestedByPid, NSDictionary options)
			{
				LoggingService.LogInfo ("Observed service '{0}' was launched with pid '{1}'.", obj, pid);

				if (Config != null)
					Config.OnLaunched ((string) (NSString) obj, pid);

				if (Config != null && Config.WaitForNativeDebugger) {
					// When WatchDevice is an IPhoneDevice the attach targets it; otherwise Device
					// is cast and used, with the last argument false.
					if (Config.WatchDevice is IPhoneDevice) {
						IPhoneDebugService.AttachWithLldbAsync ((IPhoneDevice) Config.WatchDevice, Config.AppBundle, pid, true);
					} else {
						IPhoneDebugService.AttachWithLldbAsync ((IPhoneDevice) Config.Device, Config.AppBundle, pid, false);
					}
				}

				var startObservingMessage = DTXMessage.MessageWithSelector (new Selector ("startObservingPid:"), new NSNumber (pid), IntPtr.Zero);

				// Becomes the dispatch target before startObservingPid: is sent, so
				// pidDiedCallback: for this pid reaches this instance.
				ProcessControl.SetDispatchTarget (this);

				ProcessControl.SendControlSync (startObservingMessage,
					(rsp) => {
				});
			}

			[Export ("pidDiedCallback:")]
			public void PidDied (NSNumber number)
			{
				// Raises OnExited when the observed pid dies, which also disposes the xpccontrol
				// channel.
				if (Config != null)
					Config.OnExited (null);
			}
		}
	}
}
