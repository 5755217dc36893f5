/*
 * Wraps a native CoreSimulator device object and exposes its details, lifecycle calls and app
 * installation to the IDE through IMobileDevice. Every native member follows the same pattern: a
 * cached selector handle is sent either straight to the object or to its superclass, and the
 * returned pointer is turned into a managed string, array or wrapper. Higher-level members build
 * on these primitives. Install runs in a fixed order: it first copies the matching architecture's
 * files into the bundle, then boots the device if needed, installs, and shuts down only a device
 * it booted itself. The instruments connection, watch-process channel and paired-device lookups
 * chain Lookup, SupportsFeature and the device set's pairs in the same way.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Foundation;
using ObjCRuntime;

using Xamarin;

namespace Xamarin.MacDev {
	//
	// This is a non-generated implementation of SimDevice
	//
	[Register ("SimDevice", true)]
	public class SimDevice : NSObject, IDumpable, IMobileDevice {
		/// <summary>
		/// Objective-C selector names for the native device messages; each one has a matching
		/// cached handle further down.
		/// </summary>
		const string selAvailable = "available";
		const string selBootWithOptions_Error_ = "bootWithOptions:error:";
		const string selCreateDeviceWithName_SetPath_DeviceType_Runtime_ = "createDeviceWithName:setPath:deviceType:runtime:";
		const string selDataPath = "dataPath";
		const string selDescriptiveName = "descriptiveName";
		const string selDevicePath = "devicePath";
		const string selDeviceSet = "deviceSet";
		const string selDeviceType = "deviceType";
		const string selDeviceTypeIdentifier = "deviceTypeIdentifier";
		const string selEnvironment = "environment";
		const string selInstallApplication_WithOptions_Error_ = "installApplication:withOptions:error:";
		const string selInstalledAppsWithError_ = "installedAppsWithError:";
		const string selLaunchApplicationWithID_Options_Error_ = "launchApplicationWithID:options:error:";
		const string selLaunchDaemonsPaths = "launchDaemonsPaths";
		const string selLogPath = "logPath";
		const string selLookup_Error_ = "lookup:error:";
		const string selMemoryWarningFilePath = "memoryWarningFilePath";
		const string selName = "name";
		const string selPairedDevice = "pairedDevice";
		const string selRuntime = "runtime";
		const string selRuntimeIdentifier = "runtimeIdentifier";
		const string selSetDeviceType_ = "setDeviceType:";
		const string selSetRuntime_ = "setRuntime:";
		const string selSetUDID_ = "setUDID:";
		const string selShutdownWithError_ = "shutdownWithError:";
		const string selSimulateMemoryWarning = "simulateMemoryWarning";
		const string selState = "state";
		const string selStateString = "stateString";
		const string selSupportsFeature_ = "supportsFeature:";
		const string selUDID = "UDID";

		/// <summary>
		/// Holds the result of SimulatorType; None means it has not been computed yet, so the
		/// getter computes it again until parsing yields something else.
		/// </summary>
		private IPhoneSimulatorType type;
		/// <summary>
		/// Holds the result of OSVersion; while IsUseDefault is true, the getter parses the
		/// runtime's version string on the next read.
		/// </summary>
		private IPhoneSdkVersion version;

		// Sigh, we can't access the generated bindings from CoreSimulator.cs, so we need to duplicate the selectors here.

		static readonly IntPtr selAvailableHandle = Selector.GetHandle ("available");
		/// <summary>
		/// Selector handles are resolved once, when the type is initialised, so each native call
		/// below avoids a string lookup.
		/// </summary>
		static readonly IntPtr selBootWithOptions_Error_Handle = Selector.GetHandle ("bootWithOptions:error:");
		static readonly IntPtr selCreateDeviceWithName_SetPath_DeviceType_Runtime_Handle = Selector.GetHandle ("createDeviceWithName:setPath:deviceType:runtime:");
		static readonly IntPtr selDataPathHandle = Selector.GetHandle ("dataPath");
		static readonly IntPtr selDescriptiveNameHandle = Selector.GetHandle ("descriptiveName");
		static readonly IntPtr selDevicePathHandle = Selector.GetHandle ("devicePath");
		static readonly IntPtr selDeviceSetHandle = Selector.GetHandle ("deviceSet");
		static readonly IntPtr selDeviceTypeHandle = Selector.GetHandle ("deviceType");
		static readonly IntPtr selDeviceTypeIdentifierHandle = Selector.GetHandle ("deviceTypeIdentifier");
		static readonly IntPtr selEnvironmentHandle = Selector.GetHandle ("environment");
		static readonly IntPtr selInstallApplication_WithOptions_Error_Handle = Selector.GetHandle ("installApplication:withOptions:error:");
		static readonly IntPtr selInstalledAppsWithError_Handle = Selector.GetHandle ("installedAppsWithError:");
		static readonly IntPtr selLaunchApplicationWithID_Options_Error_Handle = Selector.GetHandle ("launchApplicationWithID:options:error:");
		static readonly IntPtr selLaunchDaemonsPathsHandle = Selector.GetHandle ("launchDaemonsPaths");
		static readonly IntPtr selLogPathHandle = Selector.GetHandle ("logPath");
		static readonly IntPtr selLookup_Error_Handle = Selector.GetHandle ("lookup:error:");
		static readonly IntPtr selMemoryWarningFilePathHandle = Selector.GetHandle ("memoryWarningFilePath");
		static readonly IntPtr selNameHandle = Selector.GetHandle ("name");
		static readonly IntPtr selPairedDeviceHandle = Selector.GetHandle ("pairedDevice");
		static readonly IntPtr selRuntimeHandle = Selector.GetHandle ("runtime");
		static readonly IntPtr selRuntimeIdentifierHandle = Selector.GetHandle ("runtimeIdentifier");
		static readonly IntPtr selSetDeviceType_Handle = Selector.GetHandle ("setDeviceType:");
		static readonly IntPtr selSetRuntime_Handle = Selector.GetHandle ("setRuntime:");
		static readonly IntPtr selSetUDID_Handle = Selector.GetHandle ("setUDID:");
		static readonly IntPtr selShutdownWithError_Handle = Selector.GetHandle ("shutdownWithError:");
		static readonly IntPtr selSimulateMemoryWarningHandle = Selector.GetHandle ("simulateMemoryWarning");
		static readonly IntPtr selStateHandle = Selector.GetHandle ("state");
		static readonly IntPtr selStateStringHandle = Selector.GetHandle ("stateString");
		static readonly IntPtr selSupportsFeature_Handle = Selector.GetHandle ("supportsFeature:");
		static readonly IntPtr selUDIDHandle = Selector.GetHandle ("UDID");
		/// <summary>
		/// Native class handle, returned by ClassHandle and used as the receiver of the static
		/// Create message.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("SimDevice");

		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}

		[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Advanced)]
		[Export ("init")]
		public SimDevice () : base (NSObjectFlag.Empty)
		{
			// IsDirectBinding is true only when the instance's exact type comes from the messaging
			// helper's assembly. Subclasses from other assemblies send to SuperHandle instead, so
			// a subclass's exported override is not called back into by its own base call.
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				// The handle returned by init replaces the one allocated by the NSObjectFlag base
				// constructor.
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		/// <summary>
		/// Creates the managed side without running init, for subclasses that set up the native
		/// handle themselves.
		/// </summary>
		[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Advanced)]
		protected SimDevice (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps a native device pointer that already exists, as Runtime.GetNSObject does for
		/// values returned by Create, PairedDevice and the device set's pairs.
		/// </summary>
		[System.ComponentModel.EditorBrowsable (System.ComponentModel.EditorBrowsableState.Advanced)]
		protected internal SimDevice (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Returns true on success; on failure, error receives the raw native NSError pointer,
		/// which the caller must wrap itself, as Install does with Runtime.GetNSObject.
		/// </summary>
		[Export ("bootWithOptions:error:")]
		public virtual bool Boot (NSDictionary options, out IntPtr error)
		{
			if (options == null)
				throw new ArgumentNullException ("options");
			if (IsDirectBinding) {
				return CoreSimulator.Messaging.bool_objc_msgSend_IntPtr_out_IntPtr (Handle, selBootWithOptions_Error_Handle, options.Handle, out error);
			} else {
				return CoreSimulator.Messaging.bool_objc_msgSendSuper_IntPtr_out_IntPtr (SuperHandle, selBootWithOptions_Error_Handle, options.Handle, out error);
			}
		}

		/// <summary>
		/// Sent to the class object, not to an instance. Both strings become native NSStrings that
		/// are released once the call returns. A nil result becomes a null wrapper.
		/// </summary>
		[Export ("createDeviceWithName:setPath:deviceType:runtime:")]
		public static SimDevice Create (string name, string setPath, SimDeviceType deviceType, SimRuntime runtime)
		{
			if (name == null)
				throw new ArgumentNullException ("name");
			if (setPath == null)
				throw new ArgumentNullException ("setPath");
			if (deviceType == null)
				throw new ArgumentNullException ("deviceType");
			if (runtime == null)
				throw new ArgumentNullException ("runtime");
			var nsname = NSString.CreateNative (name);
			var nssetPath = NSString.CreateNative (setPath);
			var ret = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr (class_ptr, selCreateDeviceWithName_SetPath_DeviceType_Runtime_Handle, nsname, nssetPath, deviceType.Handle, runtime.Handle));
			NSString.ReleaseNative (nsname);
			NSString.ReleaseNative (nssetPath);
			return ret;
		}

		/// <summary>
		/// Unlike the other error-returning calls, this one wraps the error itself: errorValue
		/// starts at zero and is passed by ref, so a zero value after the call yields a null
		/// NSError.
		/// </summary>
		[Export ("installedAppsWithError:")]
		public virtual NSDictionary GetInstalledApps (out NSError error)
		{
			IntPtr errorValue = IntPtr.Zero;
			NSDictionary ret;
			if (IsDirectBinding) {
				ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend_ref_IntPtr (Handle, selInstalledAppsWithError_Handle, ref errorValue));
			} else {
				ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper_ref_IntPtr (SuperHandle, selInstalledAppsWithError_Handle, ref errorValue));
			}
			error = errorValue != IntPtr.Zero ? Runtime.GetNSObject<NSError> (errorValue) : null;
			return ret;
		}

		/// <summary>
		/// The app is a file URL to the bundle and options a dictionary; Install passes the bundle
		/// identifier under CFBundleIdentifier. A false result leaves the raw error pointer in
		/// error.
		/// </summary>
		[Export ("installApplication:withOptions:error:")]
		public virtual bool InstallApplication (NSUrl app, NSDictionary options, out IntPtr error)
		{
			if (app == null)
				throw new ArgumentNullException ("app");
			if (options == null)
				throw new ArgumentNullException ("options");
			if (IsDirectBinding) {
				return CoreSimulator.Messaging.bool_objc_msgSend_IntPtr_IntPtr_out_IntPtr (Handle, selInstallApplication_WithOptions_Error_Handle, app.Handle, options.Handle, out error);
			} else {
				return CoreSimulator.Messaging.bool_objc_msgSendSuper_IntPtr_IntPtr_out_IntPtr (SuperHandle, selInstallApplication_WithOptions_Error_Handle, app.Handle, options.Handle, out error);
			}
		}

		/// <summary>
		/// Passes the identifier and options through and returns the native integer result
		/// unchanged, along with the raw error pointer.
		/// </summary>
		[Export ("launchApplicationWithID:options:error:")]
		public virtual int LaunchApplication (NSString id, NSDictionary options, out IntPtr error)
		{
			if (id == null)
				throw new ArgumentNullException ("id");
			if (options == null)
				throw new ArgumentNullException ("options");
			if (IsDirectBinding) {
				return CoreSimulator.Messaging.int_objc_msgSend_IntPtr_IntPtr_out_IntPtr (Handle, selLaunchApplicationWithID_Options_Error_Handle, id.Handle, options.Handle, out error);
			} else {
				return CoreSimulator.Messaging.int_objc_msgSendSuper_IntPtr_IntPtr_out_IntPtr (SuperHandle, selLaunchApplicationWithID_Options_Error_Handle, id.Handle, options.Handle, out error);
			}
		}

		/// <summary>
		/// Returns the native port number for the named service; GetPrimaryInstrumentsServer treats
		/// 0 as not found and reads error only in that case.
		/// </summary>
		[Export ("lookup:error:")]
		public virtual uint Lookup (string service, out IntPtr error)
		{
			if (service == null)
				throw new ArgumentNullException ("service");
			var nsservice = NSString.CreateNative (service);
			uint ret;
			if (IsDirectBinding) {
				ret = CoreSimulator.Messaging.UInt32_objc_msgSend_IntPtr_out_IntPtr (Handle, selLookup_Error_Handle, nsservice, out error);
			} else {
				ret = CoreSimulator.Messaging.UInt32_objc_msgSendSuper_IntPtr_out_IntPtr (SuperHandle, selLookup_Error_Handle, nsservice, out error);
			}
			NSString.ReleaseNative (nsservice);
			return ret;
		}

		/// <summary>
		/// Returns false and a raw error pointer on failure; Install calls this only when it booted
		/// the device itself.
		/// </summary>
		[Export ("shutdownWithError:")]
		public virtual bool Shutdown (out IntPtr error)
		{
			if (IsDirectBinding) {
				return CoreSimulator.Messaging.bool_objc_msgSend_out_IntPtr (Handle, selShutdownWithError_Handle, out error);
			} else {
				return CoreSimulator.Messaging.bool_objc_msgSendSuper_out_IntPtr (SuperHandle, selShutdownWithError_Handle, out error);
			}
		}

		[Export ("simulateMemoryWarning")]
		public virtual void SimulateMemoryWarning ()
		{
			if (IsDirectBinding) {
				CoreSimulator.Messaging.void_objc_msgSend (Handle, selSimulateMemoryWarningHandle);
			} else {
				CoreSimulator.Messaging.void_objc_msgSendSuper (SuperHandle, selSimulateMemoryWarningHandle);
			}
		}

		/// <summary>
		/// The feature name is converted to a temporary native string and released after the call;
		/// GetPrimaryInstrumentsServer checks for the remote instruments server feature here first.
		/// </summary>
		[Export ("supportsFeature:")]
		public virtual bool SupportsFeature (string feature)
		{
			if (feature == null)
				throw new ArgumentNullException ("feature");
			var nsfeature = NSString.CreateNative (feature);
			bool ret;
			if (IsDirectBinding) {
				ret = CoreSimulator.Messaging.bool_objc_msgSend_IntPtr (Handle, selSupportsFeature_Handle, nsfeature);
			} else {
				ret = CoreSimulator.Messaging.bool_objc_msgSendSuper_IntPtr (SuperHandle, selSupportsFeature_Handle, nsfeature);
			}
			NSString.ReleaseNative (nsfeature);
			return ret;
		}

		public virtual bool Available {
			[Export ("available")]
			get {
				if (IsDirectBinding) {
					return CoreSimulator.Messaging.bool_objc_msgSend (Handle, selAvailableHandle);
				} else {
					return CoreSimulator.Messaging.bool_objc_msgSendSuper (SuperHandle, selAvailableHandle);
				}
			}
		}

		/// <summary>
		/// Like the other string getters, a nil native value turns into null through
		/// NSString.FromHandle.
		/// </summary>
		public virtual string DataPath {
			[Export ("dataPath")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selDataPathHandle));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selDataPathHandle));
				}
			}
		}

		public virtual string DescriptiveName {
			[Export ("descriptiveName")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selDescriptiveNameHandle));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selDescriptiveNameHandle));
				}
			}
		}

		public virtual string DevicePath {
			[Export ("devicePath")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selDevicePathHandle));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selDevicePathHandle));
				}
			}
		}

		/// <summary>
		/// Can be null; GetWatchDevice and GetContainerDevice then fall back to
		/// SimDeviceSet.DefaultSet, and Dump prints "null".
		/// </summary>
		public virtual SimDeviceSet DeviceSet {
			[Export ("deviceSet")]
			get {
				SimDeviceSet ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<SimDeviceSet> (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selDeviceSetHandle));
				} else {
					ret = Runtime.GetNSObject<SimDeviceSet> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selDeviceSetHandle));
				}
				return ret;
			}
		}

		/// <summary>
		/// DeviceFamily, Model and Install all read this getter without a null check, so they
		/// depend on the native device type being set.
		/// </summary>
		public virtual SimDeviceType DeviceType {
			[Export ("deviceType")]
			get {
				SimDeviceType ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<SimDeviceType> (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selDeviceTypeHandle));
				} else {
					ret = Runtime.GetNSObject<SimDeviceType> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selDeviceTypeHandle));
				}
				return ret;
			}
			[Export ("setDeviceType:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (Handle, selSetDeviceType_Handle, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (SuperHandle, selSetDeviceType_Handle, value.Handle);
				}
			}
		}

		public virtual string DeviceTypeIdentifier {
			[Export ("deviceTypeIdentifier")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selDeviceTypeIdentifierHandle));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selDeviceTypeIdentifierHandle));
				}
			}
		}

		public virtual NSDictionary Environment {
			[Export ("environment")]
			get {
				NSDictionary ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selEnvironmentHandle));
				} else {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selEnvironmentHandle));
				}
				return ret;
			}
		}

		/// <summary>
		/// Converts the native NSArray of path strings into a managed string array.
		/// </summary>
		public virtual string[] LaunchDeamonsPaths {
			[Export ("launchDaemonsPaths")]
			get {
				if (IsDirectBinding) {
					return NSArray.StringArrayFromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selLaunchDaemonsPathsHandle));
				} else {
					return NSArray.StringArrayFromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selLaunchDaemonsPathsHandle));
				}
			}
		}

		public virtual string LogPath {
			[Export ("logPath")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selLogPathHandle));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selLogPathHandle));
				}
			}
		}

		/// <summary>
		/// Returned as a general NSObject rather than a string, so Dump prints its description.
		/// </summary>
		public virtual NSObject MemoryWarningFilePath {
			[Export ("memoryWarningFilePath")]
			get {
				NSObject ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selMemoryWarningFilePathHandle));
				} else {
					ret = Runtime.GetNSObject (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selMemoryWarningFilePathHandle));
				}
				return ret;
			}
		}

		public virtual string Name {
			[Export ("name")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selNameHandle));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selNameHandle));
				}
			}
		}

		/// <summary>
		/// Native pairing as reported by the device, as opposed to PairedPhone and PairedWatch,
		/// which are set internally.
		/// </summary>
		public virtual SimDevice PairedDevice {
			[Export ("pairedDevice")]
			get {
				SimDevice ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selPairedDeviceHandle));
				} else {
					ret = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selPairedDeviceHandle));
				}
				return ret;
			}
		}

		public virtual string RuntimeIdentifier {
			[Export ("runtimeIdentifier")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selRuntimeIdentifierHandle));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selRuntimeIdentifierHandle));
				}
			}
		}

		public virtual SimRuntime SimRuntime {
			[Export ("runtime")]
			get {
				SimRuntime ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<SimRuntime> (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selRuntimeHandle));
				} else {
					ret = Runtime.GetNSObject<SimRuntime> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selRuntimeHandle));
				}
				return ret;
			}
			[Export ("setRuntime:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (Handle, selSetRuntime_Handle, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (SuperHandle, selSetRuntime_Handle, value.Handle);
				}
			}
		}

		/// <summary>
		/// Raw native state number; Install decides whether to boot or shut down from StateString
		/// instead.
		/// </summary>
		public virtual ulong State {
			[Export ("state")]
			get {
				if (IsDirectBinding) {
					return CoreSimulator.Messaging.UInt64_objc_msgSend (Handle, selStateHandle);
				} else {
					return CoreSimulator.Messaging.UInt64_objc_msgSendSuper (SuperHandle, selStateHandle);
				}
			}
		}

		public virtual string StateString {
			[Export ("stateString")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selStateStringHandle));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selStateStringHandle));
				}
			}
		}

		/// <summary>
		/// The setter rejects null before sending the value's handle to the native object.
		/// </summary>
		public virtual NSUuid UDID {
			[Export ("UDID")]
			get {
				NSUuid ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSUuid> (CoreSimulator.Messaging.IntPtr_objc_msgSend (Handle, selUDIDHandle));
				} else {
					ret = Runtime.GetNSObject<NSUuid> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selUDIDHandle));
				}
				return ret;
			}
			[Export ("setUDID:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (Handle, selSetUDID_Handle, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (SuperHandle, selSetUDID_Handle, value.Handle);
				}
			}
		}

		/// <summary>
		/// Taken from the device type's product family; OperatingSystem, Supports and SimulatorType
		/// all branch on this value.
		/// </summary>
		public AppleDeviceFamily DeviceFamily {
			get { return DeviceType.ProductFamilyId; }
		}

		public bool IsSimulator {
			get { return true; }
		}

		/// <summary>
		/// String form of UDID; the pair lookups below compare devices by this same string form.
		/// </summary>
		public string Udid {
			get { return UDID.AsString (); }
		}

		/// <summary>
		/// Watch maps to "watchOS" and TV to "tvOS"; every other family, including IPhone and IPad,
		/// falls through to "iOS".
		/// </summary>
		public string OperatingSystem {
			get {
				switch (DeviceFamily) {
				case AppleDeviceFamily.Watch:
					return "watchOS";
				case AppleDeviceFamily.TV:
					return "tvOS";
				}
				return "iOS";
			}
		}

		public string OSVersionString {
			get { return SimRuntime.VersionString; }
		}

		/// <summary>
		/// Parsed lazily and cached in version. For example, a runtime version string of "9.2" is
		/// parsed once, and later reads return the stored value without asking the runtime again.
		/// </summary>
		public IPhoneSdkVersion OSVersion {
			get {
				if (version.IsUseDefault)
					IPhoneSdkVersion.TryParse (OSVersionString, out version);
				return version;
			}
		}

		public string Model {
			get { return DeviceType.ModelIdentifier; }
		}

		[Obsolete ("Don't use this.")]
		public IPhoneSimulatorType SimulatorType {
			// Derives an enum name from the device name. "iPhone 6s Plus" loses its spaces to give
			// "iPhone6sPlus", then its first letter becomes "I" to give "IPhone6sPlus". For a
			// watch, "Apple Watch - 38mm" becomes "AppleWatch-38mm" and then "AppleWatch38mm". TV
			// names only lose their spaces.
			get {
				if (type == IPhoneSimulatorType.None) {
					var name = Name.Replace (" ", string.Empty);
					switch (DeviceFamily) {
					case AppleDeviceFamily.IPhone:
					case AppleDeviceFamily.IPad:
						name = "I" + name.Substring (1);
						break;
					case AppleDeviceFamily.Watch:
						name = name.Replace ("-", string.Empty);
						break;
					case AppleDeviceFamily.TV:
						break;
					}
					// The parse result is ignored; whatever value TryParse leaves in type is
					// cached, and the name is derived again on the next read only while that value
					// is None.
					Enum.TryParse<IPhoneSimulatorType> (name, out type);
				}
				return type;
			}
		}

		/// <summary>
		/// Assigned only from inside this assembly; Supports checks PairedWatch when an iPhone
		/// target needs watch support.
		/// </summary>
		public SimDevice PairedPhone {
			get; internal set;
		}

		public SimDevice PairedWatch {
			get; internal set;
		}

		/// <summary>
		/// First filters by target device, then by version. Example: target IPhone with the Watch
		/// feature on a phone whose PairedWatch is null returns false. IPhoneAndIPad accepts either
		/// family and ignores the watch requirement. Any other target value returns false.
		/// </summary>
		public bool Supports (IPhoneSdkVersion minVersion, IPhoneDeviceType targetDevice, IOSSimulatorFeatures requiredFeatures)
		{
			switch (targetDevice) {
			case IPhoneDeviceType.IPhoneAndIPad:
				if (DeviceFamily != AppleDeviceFamily.IPhone && DeviceFamily != AppleDeviceFamily.IPad)
					return false;
				break;
			case IPhoneDeviceType.IPhone:
				if (DeviceFamily != AppleDeviceFamily.IPhone)
					return false;
				if ((requiredFeatures & IOSSimulatorFeatures.Watch) != 0 && PairedWatch == null)
					return false;
				break;
			case IPhoneDeviceType.IPad:
				if (DeviceFamily != AppleDeviceFamily.IPad)
					return false;
				break;
			case IPhoneDeviceType.Watch:
				if (DeviceFamily != AppleDeviceFamily.Watch)
					return false;
				break;
			case IPhoneDeviceType.TV:
				if (DeviceFamily != AppleDeviceFamily.TV)
					return false;
				break;
			default:
				return false;
			}
			// CompareTo is at most 0 when the device OS is at least minVersion: minimum 9.0
			// against a device on 9.2 passes, while against 8.4 it fails.
			return minVersion.CompareTo (OSVersion) <= 0;
		}

		/// <summary>
		/// Writes the device's properties to the console, each one under the header and indented by
		/// four more spaces.
		/// </summary>
		public void Dump (string indent)
		{
			// Paired device and identifier lines are printed only when the configured Xcode major
			// version is 7 or higher.
			bool xcode7 = AppleSdkSettings.XcodeVersion.Major >= 7;
			Console.WriteLine (indent + "SimDevice: {0}", this);
			indent += "    ";
			Console.WriteLine (indent + "UDID: {0}", Udid);
			Console.WriteLine (indent + "SimRuntime: {0}", SimRuntime == null ? "null" : SimRuntime.Identifier);
			Console.WriteLine (indent + "DeviceType: {0}", DeviceType == null ? "null" : DeviceType.Identifier);
			Console.WriteLine (indent + "DeviceSet: {0}", DeviceSet == null ? "null" : DeviceSet.SetPath);
			Console.WriteLine (indent + "Available: {0}", Available);
			Console.WriteLine (indent + "Name: {0}", Name);
			Console.WriteLine (indent + "State: {0}", State);
			Console.WriteLine (indent + "StateString: {0}", StateString);
			Console.WriteLine (indent + "MemoryWarningFilePath: {0}", MemoryWarningFilePath);
			Console.WriteLine (indent + "LogPath: {0}", LogPath);
			Console.WriteLine (indent + "DataPath: {0}", DataPath);
			Console.WriteLine (indent + "DevicePath: {0}", DevicePath);
			// Receives the indent as a character count rather than a string, unlike the lines
			// around it.
			Extensions.Dump (Environment, "Environment", indent.Length);
			Console.WriteLine (indent + "DescriptiveName: {0}", DescriptiveName);
			if (xcode7) {
				Console.WriteLine (indent + "PairedDevice: {0}", PairedDevice == null ? "" : PairedDevice.UDID.AsString ());
				Console.WriteLine (indent + "DeviceTypeIdentifier: {0}", DeviceTypeIdentifier);
				Console.WriteLine (indent + "RuntimeIdentifier: {0}", RuntimeIdentifier);
			}
		}

		/// <summary>
		/// Every call opens a new connection. The feature check throws HostingException code 8, and
		/// a zero port from Lookup throws code 9 with the wrapped native error.
		/// </summary>
		internal DTXConnection GetPrimaryInstrumentsServer ()
		{
			if (!SupportsFeature ("com.apple.instruments.remoteserver"))
				throw new HostingException (8, "The device '{0}' does not support '{1}'", Name, "com.apple.instruments.remoteserver");

			IntPtr error;
			uint port = Lookup ("com.apple.instruments.deviceservice.lockdown", out error);
			if (port == 0)
				throw new HostingException (9, "Could not find the service '{0}' on the device '{1}': {2}", "com.apple.instruments.deviceservice.lockdown", Name, Runtime.GetNSObject<NSError> (error));

			// The Mach port from Lookup is turned into a file-descriptor transport by handshake;
			// the connection is resumed before it is returned, so callers receive it already
			// running.
			DTXFileDescriptorTransport transport = DTXMachTransport.FileDescriptorHandshakeWithSendPort (port);
			var connection = new DTXConnection (transport);
			connection.Resume ();
			return connection;
		}

		/// <summary>
		/// Opens a new instruments connection each time and creates the watch process-control
		/// channel on it, so errors from GetPrimaryInstrumentsServer propagate from here.
		/// </summary>
		internal DTXChannel GetWatchProcessControlChannel ()
		{
			return GetPrimaryInstrumentsServer ().CreateWatchProcessControlChannel ();
		}

		/// <summary>
		/// Searches the available pairs for one whose companion has this device's UDID and returns
		/// that pair's watch, or null when no pair matches.
		/// </summary>
		public IMobileDevice GetWatchDevice ()
		{
			var set = DeviceSet;
			if (set == null)
				set = SimDeviceSet.DefaultSet;
			foreach (SimDevicePair pair in set.AvailableDevicePairs) {
				if (pair.Companion.UDID.AsString () == UDID.AsString ())
					return pair.Gizmo;
			}
			return null;
		}

		/// <summary>
		/// A device that is not a watch is its own container. A watch searches the pairs for itself
		/// on the watch side and returns the companion phone, or null when it is unpaired.
		/// </summary>
		public IMobileDevice GetContainerDevice ()
		{
			if (DeviceType.ProductFamilyId != AppleDeviceFamily.Watch)
				return this;

			var set = DeviceSet;
			if (set == null)
				set = SimDeviceSet.DefaultSet;
			foreach (SimDevicePair pair in set.AvailableDevicePairs) {
				if (pair.Gizmo.UDID.AsString () == UDID.AsString ())
					return pair.Companion;
			}
			return null;
		}

		/// <summary>
		/// Runs the synchronous lookup and handshake on the thread pool; its HostingException
		/// surfaces through the returned task.
		/// </summary>
		public Task<DTXConnection> GetPrimaryInstrumentsServerAsync ()
		{
			return Task.Run<DTXConnection> (() => GetPrimaryInstrumentsServer ());
		}

		/// <summary>
		/// Completes synchronously: the lookup runs on the calling thread before the finished task
		/// is returned.
		/// </summary>
		public Task<IMobileDevice> GetContainerDeviceAsync ()
		{
			return Task.FromResult<IMobileDevice> (GetContainerDevice ());
		}

		public Task<IMobileDevice> GetWatchDeviceAsync ()
		{
			return Task.FromResult<IMobileDevice> (GetWatchDevice ());
		}

		/// <summary>
		/// A simulator has no disk image to mount, so an already-completed task is returned.
		/// </summary>
		public Task MountDeveloperDiskImageAsync ()
		{
			return Task.FromResult<bool> (true);
		}

		/// <summary>
		/// Overwrites target and creates its directory if needed. Sidecar files follow when
		/// present: copying Foo.dll also copies Foo.dll.config and Foo.dll.mdb.
		/// </summary>
		static void CopyAssembly (string source, string target, string targetDir = null)
		{
			if (targetDir == null)
				targetDir = Path.GetDirectoryName (target);
			if (!Directory.Exists (targetDir))
				Directory.CreateDirectory (targetDir);

			File.Copy (source, target, true);

			var sourceConfig = source + ".config";
			var targetConfig = target + ".config";
			if (File.Exists (sourceConfig))
				File.Copy (sourceConfig, targetConfig, true);

			var sourceMdb = source + ".mdb";
			var targetMdb = target + ".mdb";
			if (File.Exists (sourceMdb))
				File.Copy (sourceMdb, targetMdb, true);
		}

		/// <summary>
		/// Recurses through sourceDir, mirroring each subdirectory under targetDir. When the
		/// computed target equals exe, only that file is copied; every other file goes through
		/// CopyAssembly so its sidecars come along.
		/// </summary>
		static void CopyToApp (string sourceDir, string targetDir, string exe)
		{
			foreach (var file in Directory.GetFiles (sourceDir)) {
				var target = Path.Combine (targetDir, Path.GetFileName (file));
				if (target == exe) {
					File.Copy (file, target, true);
				} else {
					CopyAssembly (file, Path.Combine (targetDir, Path.GetFileName (file)), targetDir);
				}
			}

			foreach (var dir in Directory.GetDirectories (sourceDir))
				CopyToApp (dir, Path.Combine (targetDir, Path.GetFileName (dir)), exe);
		}

		/// <summary>
		/// Returns a directory name relative to path, not a full path. With x86_64 true and both
		/// folders present it picks ".monotouch-64"; with only ".monotouch-32" present it picks
		/// that even for 64-bit; with neither it returns null.
		/// </summary>
		static string GetTargetDirectory (bool x86_64, string path)
		{
			if (x86_64 && Directory.Exists (Path.Combine (path, ".monotouch-64")))
				return ".monotouch-64";
			else if (Directory.Exists (Path.Combine (path, ".monotouch-32")))
				return ".monotouch-32";
			else
				return null;
		}

		/// <summary>
		/// Copies the chosen architecture folder's contents over the bundle root, then does the
		/// same for each extension directory under PlugIns. Every plugin uses the main bundle's
		/// executable name.
		/// </summary>
		static void SelectAppArchitecture (bool x86_64, AppBundle bundle)
		{
			var archDir = GetTargetDirectory (x86_64, bundle.BundlePath);
			var exe = ManifestExtensions.GetCFBundleExecutable (bundle.Plist);
			if (archDir != null)
				CopyToApp (Path.Combine (bundle.BundlePath, archDir), bundle.BundlePath, exe);

			var plugins = Path.Combine (bundle.BundlePath, "PlugIns");
			if (Directory.Exists (plugins)) {
				foreach (var plugin in Directory.GetDirectories (plugins)) {
					archDir = GetTargetDirectory (x86_64, plugin);
					if (archDir != null)
						CopyToApp (Path.Combine (plugin, archDir), plugin, exe);
				}
			}
		}

		/// <summary>
		/// Errors are logged, not thrown, so each step runs even if the one before it failed. The
		/// device is shut down afterwards only if this call booted it; an already booted device is
		/// left booted.
		/// </summary>
		public void Install (AppBundle bundle)
		{
			NSMutableDictionary options;
			IntPtr error = IntPtr.Zero;
			bool booted = false;

			// Architecture files must be in place before the bundle is handed to
			// InstallApplication, because the bundle is installed from its directory as it stands.
			SelectAppArchitecture (DeviceType.Supports64Bits, bundle);

			// Any state other than "Booted", including the transition states, leads to a boot
			// attempt.
			if (StateString != "Booted") {
				options = new NSMutableDictionary ();
				// Boot options: the backboardd job is disabled, the environment is empty, and
				// persist is set to 1.
				options.Add ((NSString) "disabled_jobs", NSDictionary.FromObjectAndKey (new NSNumber (1), (NSString) "com.apple.backboardd"));
				options.Add ((NSString) "env", new NSDictionary ());
				options.Add ((NSString) "persist", new NSNumber (1));
				LoggingService.LogInfo ("Booting {0}...", Name);
				if (Boot (options, out error)) {
					LoggingService.LogInfo ("Booted {0} successfully.", Name);
					booted = true;
				} else {
					LoggingService.LogInfo ("Failed to boot {0}: {1}.", Name, Runtime.GetNSObject (error));
					LoggingService.LogInfo ("Will try to continue anyway.");
				}
			} else {
				LoggingService.LogInfo ("No need to boot (already booted): {0}", Name);
			}

			// The options dictionary is rebuilt so the install call receives only the bundle
			// identifier, not the boot options.
			var url = NSUrl.FromFilename (bundle.BundlePath);
			options = new NSMutableDictionary ();
			options.Add ((NSString) "CFBundleIdentifier", (NSString) bundle.BundleIdentifier);
			LoggingService.LogInfo ("Installing {0} with Bundle Identifier {1}...", bundle.BundlePath, bundle.BundleIdentifier);
			if (InstallApplication (url, options, out error)) {
				LoggingService.LogInfo ("Installed '{0}' from {1}", bundle.BundleIdentifier, bundle.BundlePath);
			} else {
				var err = (NSError) Runtime.GetNSObject (error);
				LoggingService.LogInfo ("Failed to install {0}: {1}", bundle.BundleIdentifier, err);
				LoggingService.LogInfo ("Will try to launch anyway.");
			}

			// booted stays false when the device was already running or the boot failed, so
			// neither case shuts it down here.
			if (booted) {
				// State is read again because it may have changed since the boot.
				if (StateString != "Shutdown") {
					if (Shutdown (out error)) {
						LoggingService.LogInfo ("Shutdown {0} successfully.", Name);
					} else {
						LoggingService.LogInfo ("Failed to shutdown {0}: {1}.", Name, Runtime.GetNSObject (error));
						LoggingService.LogInfo ("Will try to launch anyway.");
					}
				} else {
					LoggingService.LogInfo ("No need to shutdown {0}", Name);
				}
			}
		}

		/// <summary>
		/// Names two values of the native numeric State alongside the StateString text that Install
		/// compares.
		/// </summary>
		enum DeviceState {
			Shutdown = 1,
			Booted = 3,
		}
	}
}
