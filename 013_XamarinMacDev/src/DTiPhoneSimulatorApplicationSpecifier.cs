/*
 * Wraps the native DTiPhoneSimulatorApplicationSpecifier class, which names an app to launch in a
 * simulator either by file path or by bundle identifier. Two static factories send a class message
 * with a native string and wrap the returned object. AppPath and BundleID read and write these
 * values on an existing instance. Each string argument becomes a native string for one send and is
 * released right after it, and a null string is rejected before anything is sent.
 */
using System;
using System.ComponentModel;

using CoreSimulator;

using ObjCRuntime;
using Foundation;

namespace Xamarin.MacDev {
	[Register ("DTiPhoneSimulatorApplicationSpecifier", true)]
	public class DTiPhoneSimulatorApplicationSpecifier : NSObject {
		const string selAppPath = "appPath";
		const string selBundleID = "bundleID";
		const string selSetAppPath_ = "setAppPath:";
		const string selSetBundleID_ = "setBundleID:";
		const string selSpecifierWithApplicationBundleIdentifier_ = "specifierWithApplicationBundleIdentifier:";
		const string selSpecifierWithApplicationPath_ = "specifierWithApplicationPath:";

		/// <summary>
		/// The factories send to this class handle because they are class methods.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("DTiPhoneSimulatorApplicationSpecifier");

		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTiPhoneSimulatorApplicationSpecifier () : base (NSObjectFlag.Empty)
		{
			// Direct sends apply only to types from the bindings' own assembly; other subclasses
			// route init through the superclass.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTiPhoneSimulatorApplicationSpecifier (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTiPhoneSimulatorApplicationSpecifier (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		static readonly IntPtr selSpecifierWithApplicationBundleIdentifier_Handle = Selector.GetHandle (selSpecifierWithApplicationBundleIdentifier_);

		[Export ("specifierWithApplicationBundleIdentifier:")]
		public static DTiPhoneSimulatorApplicationSpecifier FromBundleIdentifier (string path)
		{
			if (path == null)
				throw new ArgumentNullException ("path");
			var path_ptr = NSString.CreateNative (path);
			// The result is wrapped before path_ptr is released, so the native string stays valid
			// for the whole send.
			var result = Runtime.GetNSObject<DTiPhoneSimulatorApplicationSpecifier> (Messaging.IntPtr_objc_msgSend_IntPtr (class_ptr, selSpecifierWithApplicationBundleIdentifier_Handle, path_ptr));
			NSString.ReleaseNative (path_ptr);
			return result;
		}

		static readonly IntPtr selSpecifierWithApplicationPath_Handle = Selector.GetHandle (selSpecifierWithApplicationPath_);

		[Export ("specifierWithApplicationPath:")]
		public static DTiPhoneSimulatorApplicationSpecifier FromPath (string path)
		{
			if (path == null)
				throw new ArgumentNullException ("path");
			var path_ptr = NSString.CreateNative (path);
			// Same sequence as FromBundleIdentifier, but the string is sent as an application
			// path.
			var result = Runtime.GetNSObject<DTiPhoneSimulatorApplicationSpecifier> (Messaging.IntPtr_objc_msgSend_IntPtr (class_ptr, selSpecifierWithApplicationPath_Handle, path_ptr));
			NSString.ReleaseNative (path_ptr);
			return result;
		}

		public virtual string AppPath {
			[Export ("appPath")]
			get {
				if (IsDirectBinding) {
					// NSString.FromHandle returns null when the native getter returns nil.
					return NSString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selAppPathHandle));
				} else {
					return NSString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selAppPathHandle));
				}
			}
			[Export ("setAppPath:")]
			set {
				// Because null is rejected, neither property can be set back to nil through this
				// binding.
				if (value == null)
					throw new ArgumentNullException ("value");
				// The native copy lives only for the send below and is released once the setter
				// message returns.
				var value_ptr = NSString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetAppPath_Handle, value_ptr);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetAppPath_Handle, value_ptr);
				}
				NSString.ReleaseNative (value_ptr);
			}
		}
		public virtual string BundleID {
			[Export ("bundleID")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selBundleIDHandle));
				} else {
					return NSString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selBundleIDHandle));
				}
			}
			[Export ("setBundleID:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				// Same create, send, release order as the AppPath setter.
				var value_ptr = NSString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetBundleID_Handle, value_ptr);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetBundleID_Handle, value_ptr);
				}
				NSString.ReleaseNative (value_ptr);
			}
		}

		/// <summary>
		/// Selector handles are resolved once, when the type is first initialized.
		/// </summary>
		static readonly IntPtr selAppPathHandle = Selector.GetHandle (selAppPath);
		static readonly IntPtr selBundleIDHandle = Selector.GetHandle (selBundleID);
		static readonly IntPtr selSetAppPath_Handle = Selector.GetHandle (selSetAppPath_);
		static readonly IntPtr selSetBundleID_Handle = Selector.GetHandle (selSetBundleID_);
	}
}
