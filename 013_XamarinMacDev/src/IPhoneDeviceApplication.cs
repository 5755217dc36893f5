/*
 * Wraps one app installed on a connected device and controls it through the device's Instruments
 * process-control channel. The Instruments connection and the channel are created lazily on first
 * use and then reused, and the cached pid is updated by RefreshPid, Launch and Kill. Launch
 * refreshes the pid and kills a running copy when relaunch is allowed. It then launches, resumes,
 * raises Launched and starts observing the pid so that an exit raises Exited. Failures are
 * reported as HostingException with numeric codes, and PngIcon separately fetches icon data once
 * from the springboard service.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Foundation;
using AppKit;
using ObjCRuntime;

namespace Xamarin.MacDev
{	
	public class IPhoneDeviceApplication
	{
		DTXConnection instrumentsConnection;
		DTXChannel processControlChannel;
		DTDKApplication app;
		IPhoneDevice device;
		/// <summary>
		/// Stays null until PngIcon is first read; after that the cached bytes are returned without
		/// contacting the device.
		/// </summary>
		byte[] png_icon;
		/// <summary>
		/// Zero means no known running process; Launch treats a non-zero value as an existing copy.
		/// </summary>
		int pid;

		public IPhoneDeviceApplication (IPhoneDevice device, DTDKApplication app)
		{
			this.device = device;
			this.app = app;
		}

		public string BundleIdentifier {
			get { return app.BundleIdentifier; }
		}

		public bool IsFairPlayEncrypted {
			get { return app.IsFairPlayEncrypted; }
		}

		public int Pid {
			get { return pid; }
		}

		public byte [] PngIcon {
			get {
				if (png_icon == null) {
					// Reading Result blocks the caller until the springboard service connection is
					// available.
					var channel = device.Token.StartSpringboardService ();
					var value = channel.Result;

					// Values come first and keys second, so the request is bundleId set to this
					// app and command set to getIconPNGData.
					var dictionary = NSDictionary.FromObjectsAndKeys (new [] { (NSString)BundleIdentifier, (NSString)"getIconPNGData" },
					                                                  new [] { (NSString)"bundleId", (NSString)"command" });
					DTDeviceKit.DTDKServiceConnectionSendMessage (value.Handle, dictionary.Handle, 200, IntPtr.Zero);
					
					IntPtr ptr = IntPtr.Zero;
					// ptr receives the native reply dictionary, which carries the icon under the
					// pngData key.
					DTDeviceKit.DTDKServiceConnectionReceiveMessage (value.Handle, ref ptr, IntPtr.Zero, IntPtr.Zero);
					try {
						using (var nsd = Runtime.GetNSObject<NSDictionary> (ptr)) {
							using (var data = (NSData)nsd [new NSString ("pngData")]) {
								using (var reader = new BinaryReader (data.AsStream ())) {
									// The buffer is sized to the full NSData length and filled from
									// its stream before being cached.
									var size = new byte [(ulong) data.Length];
									reader.Read (size,0, size.Length);

									png_icon = size;
								}						
							}
						}			

					} finally {
						// The service connection is invalidated after every fetch; a later read uses
						// the cached bytes instead.
						MobileDevice.AMDServiceConnectionInvalidate (value.Handle);
					}
				}
				return png_icon;
			}
		}

		DTXConnection InstrumentsConnection {
			get {
				if (instrumentsConnection == null) {
					// A null primary server is reported as code 7 and is not cached, so the next
					// access tries again.
					instrumentsConnection = device.Token.PrimaryInstrumentsServer;
					if (instrumentsConnection == null) {
						throw new HostingException (7,
						                            "Could not start Instruments server on the device '{0}'. Please try rebooting the device.", device.Name);
					}
				}

				return instrumentsConnection;
			}
		}

		DTXChannel ProcessControlChannel {
			get {
				if (processControlChannel == null) {
					// The process-control channel is made once on the cached connection and shared
					// by every pid request, launch, kill, resume and observe message.
					processControlChannel = InstrumentsConnection.MakeChannelWithIdentifier ("com.apple.instruments.server.services.processcontrol");
				}

				return processControlChannel;
			}
		}
			
		void RefreshPid ()
		{
			// IntPtr.Zero ends the message's argument list; the same convention is used for every
			// DTXMessage here.
			var message = DTXMessage.MessageWithSelector (new Selector ("processIdentifierForBundleIdentifier:"), BundleIdentifier, IntPtr.Zero);
			ProcessControlChannel.SendControlSync (message, reply => {
				if (reply.ErrorStatus != 0) {
					throw new HostingException (2,
					                            "Failed to fetch the pid for the application '{0}' on '{1}': {2}",
					                            BundleIdentifier,
					                            device.Name,
					                            reply.Error);
				} else {
					var number = reply.Object as NSNumber;
					// A reply that is not an NSNumber leaves the cached pid unchanged.
					if (number != null)
						pid = number.Int32Value;
				}
			});
		}

		public void Kill ()
		{
			// Uses the cached Pid, so RefreshPid or Launch must have run first; a successful kill
			// resets pid to 0.
			var message = DTXMessage.MessageWithSelector (new Selector ("killPid:"), new NSNumber (Pid), IntPtr.Zero);
			ProcessControlChannel.SendControlSync (message, reply => {
				if (reply.ErrorStatus != 0) {
					throw new HostingException (
						5,
						"Failed to kill the application '{0}' on '{1}': {2}",
						BundleIdentifier,
						device.Name,
						reply.Error);
				} else {
					pid = 0;
				}
			});
		}

		public void LaunchWithDebugServer (string [] arguments, Dictionary<string, string> environment, bool relaunchIfRunning = true,
			bool waitForNativeDebugger = false,
			AppBundle bundle = null)
		{
			// Only the device, bundle and arguments reach the debug service. Exited is raised
			// whenever the lldb task completes, including when it faults.
			IPhoneDebugService.RunWithLldbAsync (device, bundle, arguments).ContinueWith (v => OnExited ());
		}

		public void Launch (string [] arguments, Dictionary<string, string> environment, bool relaunchIfRunning = true,
			bool waitForNativeDebugger = false,
			AppBundle bundle = null)
		{
			// The lldb path is taken only when both waitForNativeDebugger and a bundle are given.
			// Without a bundle a message is printed and the normal launch runs with
			// StartSuspendedKey set to true.
			if (waitForNativeDebugger && bundle != null) {
				LaunchWithDebugServer (arguments, environment, relaunchIfRunning, waitForNativeDebugger, bundle);
				return;
			} else {
				if (waitForNativeDebugger && bundle == null) {
					Console.WriteLine ("The bundle path must be provided to start the debug server on device.");
				}
			}

			// The observer machinery is initialized before any pid observation starts further
			// down.
			MacServices.ProcessObserver.Initialize ();
			RefreshPid ();

			// For example, with a running pid of 1234 and relaunchIfRunning false, the method
			// returns without launching and raises no Launched event.
			if (!relaunchIfRunning && Pid != 0)
				return;
			if (Pid != 0) {
				if (!relaunchIfRunning)
					return;
				Kill ();
			}
			
			var options = new NSMutableDictionary ();
			options.Add ((NSString)"StartSuspendedKey", NSNumber.FromBoolean (waitForNativeDebugger));
			// A null argument list becomes an empty array, so the launch message always carries an
			// array.
			if (arguments == null)
				arguments = new string [] {  };

			var dictionaryEnv = new NSMutableDictionary ();

			if (environment != null) {
				foreach (var item in environment)
					dictionaryEnv.Add ((NSString)item.Key, (NSString)item.Value);
			}
			var selector = new Selector ("launchSuspendedProcessWithDevicePath:bundleIdentifier:environment:arguments:options:");
			// The device path is passed as an empty string; the process is identified by bundle
			// identifier, environment and arguments.
			var message = DTXMessage.MessageWithSelector (selector, "", BundleIdentifier, dictionaryEnv, arguments, options, IntPtr.Zero);
			ProcessControlChannel.SendControlSync (message, reply => {
				if (reply.ErrorStatus != 0) {
					var error = reply.Error;
					var msg = reply.Error.ToString ();

					// When the reply carries a DTXExceptionKey exception, its Reason replaces the
					// NSError text in the message.
					if (error.UserInfo != null && error.UserInfo.ContainsKey ((NSString)"DTXExceptionKey")) {
						var exc = (NSException)error.UserInfo ["DTXExceptionKey"];
						msg = exc.Reason;
					}

					throw new HostingException (3, "Failed to launch the application '{0}' on '{1}: {2}", BundleIdentifier, device.Name, msg);
				} else {
					var number = reply.Object as NSNumber;
					if (number != null)
						pid = number.Int32Value;
				}
			});

			// The launched process is resumed here in every case, whatever StartSuspendedKey was
			// set to.
			message = DTXMessage.MessageWithSelector (new Selector ("resumePid:"), new NSNumber (Pid), IntPtr.Zero);
			ProcessControlChannel.SendControlSync (message, reply => {
				if (reply.ErrorStatus != 0) {
					throw new HostingException (3, "Failed to resume the application '{0}' on '{1}: {2}", BundleIdentifier, device.Name, reply.Error);
				}
			});

			LoggingService.LogInfo ("Launched {0} with PID: {1}", BundleIdentifier, Pid);

			OnLaunched (BundleIdentifier, Pid);
			var config = new IPhoneLaunchConfiguration ();
			config.Exited += (sender, e) => {
				OnExited ();
			};
			// The observer's configuration raises this object's Exited when the observed process
			// exits.
			var observer =  new MacServices.ProcessObserver () { Config = config };
			message = DTXMessage.MessageWithSelector (new Selector ("startObservingPid:"), new NSNumber (Pid), IntPtr.Zero);
			// The dispatch target is set before startObservingPid so that observation callbacks
			// reach the observer.
			ProcessControlChannel.SetDispatchTarget (observer);
			ProcessControlChannel.SendControlSync (message, v => {
			});
		}

		public event EventHandler Exited;
		public event EventHandler<ApplicationLaunchedEventArgs> Launched;

		void OnExited ()
		{
			if (Exited != null)
				Exited (this, new EventArgs ());
		}

		void OnLaunched (string bundleId, int pid)
		{
			if (Launched != null)
				Launched (this, new ApplicationLaunchedEventArgs { BundleId = bundleId, Pid = pid });
		}

		public Task LaunchAssetsProviderAsync (string appPath)
		{
			return MacServices.LaunchAssetsProviderAsync (
				() => device.Token.PrimaryInstrumentsServer,
				appPath
			);
		}
		
		public override string ToString ()
		{
			return BundleIdentifier;
		}
	}

	public class ApplicationLaunchedEventArgs : EventArgs
	{
		public string BundleId { get; internal set; }
		public int Pid { get; internal set; }
	}

	/// <summary>
	/// Observes one key-value path and lets a thread block until that key changes once.
	/// </summary>
	class WaitableObserver : NSObject
	{
		readonly string key_path;
		object value;

		readonly ManualResetEvent evt = new ManualResetEvent (false);

		public WaitableObserver (string keyPath)
		{
			key_path = keyPath;
		}

		public object WaitForValueChange (TimeSpan timeout)
		{
			// Returns null on timeout, and also when the new value itself was null, so the two
			// cases cannot be told apart.
			if (!evt.WaitOne (timeout))
				return null;

			return value;
		}

		public override void ObserveValue (NSString keyPath, NSObject ofObject, NSDictionary change, System.IntPtr context)
		{
			if ((string)keyPath == key_path) {
				// The event is never reset, so after the first change every later wait returns at
				// once with the latest stored value.
				value = change [NSObject.ChangeNewKey];
				evt.Set ();
			}
		}
	}

	public class HostingException : Exception
	{
		/// <summary>
		/// The message is run through string.Format with args, so literal braces in message must be
		/// doubled.
		/// </summary>
		public HostingException (int code, string message, params object [] args)
			: this (code, null, message, args)
		{
		}

		public HostingException (int code, Exception innerException, string message, params object [] args)
			: base (string.Format (message, args), innerException)
		{
			Code = code;
		}

		/// <summary>
		/// Neither constructor sets FileName or LineNumber; callers assign them afterwards.
		/// </summary>
		public string FileName { get; set; }
		public int LineNumber { get; set; }

		public int Code { get; private set; }
	}
}
