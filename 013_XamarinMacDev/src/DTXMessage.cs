/*
 * Wraps the native DTXMessage class so managed code can build a message from a selector plus
 * arguments and read a reply's error, status, type and payload. Each static factory turns its
 * managed arguments into native handles and sends messageWithSelector:objectArguments: or
 * messageWithSelector:typesAndArguments: to the class object. It wraps the returned object and
 * only then frees any native strings or arrays it made for the call. Instance getters send their
 * selector to the wrapped object, using a direct or a super send depending on IsDirectBinding,
 * which every constructor sets.
 */
using System;
using System.ComponentModel;

using CoreSimulator;

using ObjCRuntime;
using Foundation;

namespace Xamarin.MacDev {
	[Register ("DTXMessage", true)]
	public class DTXMessage : NSObject {
		const string selError = "error";
		const string selErrorStatus = "errorStatus";
		const string selMessageType = "messageType";
		const string selMessageWithSelector_ObjectArguments_ = "messageWithSelector:objectArguments:";
		const string selMessageWithSelector_TypesAndArguments_ = "messageWithSelector:typesAndArguments:";
		const string selObject = "object";
		const string selOrderedValues = "orderedValues";

		/// <summary>
		/// Native class handle, resolved once; the factories send to it because they are class
		/// methods, not instance methods.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("DTXMessage");

		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTXMessage () : base (NSObjectFlag.Empty)
		{
			// True only when the runtime type is declared in the same assembly as Messaging. For
			// other subclasses init goes through objc_msgSendSuper so that the base native
			// implementation runs.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				// base(NSObjectFlag.Empty) allocates without initializing. InitializeHandle then
				// stores whatever object init returns, since an Objective-C init may return a
				// different object.
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		/// <summary>
		/// Lets a subclass skip the init send here and do its own initialization.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXMessage (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps an existing native object; Runtime.GetNSObject uses this form when it makes a
		/// wrapper for a returned handle.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXMessage (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// Sends only the selector. zero is passed through as the last variadic value.
		/// </summary>
		[Export ("messageWithSelector:objectArguments:", IsVariadic = true)]
		public static DTXMessage MessageWithSelector (Selector selector, IntPtr zero)
		{
			if (selector == null)
				throw new ArgumentNullException ("selector");
			return Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr (class_ptr, selMessageWithSelector_ObjectArguments_Handle, selector.Handle, zero));
		}

		[Export ("messageWithSelector:objectArguments:", IsVariadic = true)]
		public static DTXMessage MessageWithSelector (Selector selector, string arg1, IntPtr zero)
		{
			if (selector == null)
				throw new ArgumentNullException ("selector");
			if (arg1 == null)
				throw new ArgumentNullException ("arg1");
			// The native string must outlive the send, so it is released only after the result has
			// been wrapped.
			var arg1_ptr = NSString.CreateNative (arg1);
			var result = Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr (class_ptr, selMessageWithSelector_ObjectArguments_Handle, selector.Handle, arg1_ptr, zero));
			NSString.ReleaseNative (arg1_ptr);
			return result;
		}

		[Export ("messageWithSelector:objectArguments:", IsVariadic = true)]
		public static DTXMessage MessageWithSelector (Selector selector, string path, NSDictionary arg1, IntPtr zero)
		{
			if (selector == null)
				throw new ArgumentNullException ("selector");
			if (path == null)
				throw new ArgumentNullException ("path");
			if (arg1 == null)
				throw new ArgumentNullException ("arg1");
			var path_ptr = NSString.CreateNative (path);
			// arg1 goes by its existing handle, so the only thing to release is the native copy of
			// path.
			var result = Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr (class_ptr, selMessageWithSelector_ObjectArguments_Handle, selector.Handle, path_ptr, arg1.Handle, zero));
			NSString.ReleaseNative (path_ptr);
			return result;
		}

		[Export ("messageWithSelector:objectArguments:", IsVariadic = true)]
		public static DTXMessage MessageWithSelector (Selector selector, string devicePath, string bundleIdentifier, NSDictionary environment, string[] arguments, NSDictionary options, IntPtr zero)
		{
			if (selector == null)
				throw new ArgumentNullException ("selector");
			if (devicePath == null)
				throw new ArgumentNullException ("devicePath");
			if (bundleIdentifier == null)
				throw new ArgumentNullException ("bundleIdentifier");
			if (environment == null)
				throw new ArgumentNullException ("environment");
			if (arguments == null)
				throw new ArgumentNullException ("arguments");
			if (options == null)
				throw new ArgumentNullException ("options");
			var devicePath_ptr = NSString.CreateNative (devicePath);
			var bundleIdentifier_ptr = NSString.CreateNative (bundleIdentifier);
			// The string array becomes a temporary NSArray for the call. It is disposed after the
			// send, once the result is already wrapped.
			var args = NSArray.FromStrings (arguments);
			// Argument order after the selector is device path, bundle identifier, environment,
			// argument array, options, then zero; reordering these changes what the native side
			// receives.
			var result = Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (class_ptr, selMessageWithSelector_ObjectArguments_Handle, selector.Handle, devicePath_ptr, bundleIdentifier_ptr, environment.Handle, args.Handle, options.Handle, zero));
			NSString.ReleaseNative (devicePath_ptr);
			NSString.ReleaseNative (bundleIdentifier_ptr);
			args.Dispose ();
			return result;
		}

		[Export ("messageWithSelector:objectArguments:", IsVariadic = true)]
		public static DTXMessage MessageWithSelector (Selector selector, NSNumber pid, IntPtr zero)
		{
			if (selector == null)
				throw new ArgumentNullException ("selector");
			if (pid == null)
				throw new ArgumentNullException ("pid");
			// pid is sent by its handle, so nothing needs releasing afterwards.
			return Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr (class_ptr, selMessageWithSelector_ObjectArguments_Handle, selector.Handle, pid.Handle, zero));
		}

		[Export ("messageWithSelector:typesAndArguments:", IsVariadic = true)]
		public static DTXMessage MessageWithSelector (Selector selector, int t1, NSObject p1, int t2, NSObject p2, int t3, NSObject p3, int t4, NSObject p4, int t5, NSObject p5, int t0, NSObject p0)
		{
			if (selector == null)
				throw new ArgumentNullException ("selector");
			// Each int is sent just before the object that follows it, and the t0/p0 pair goes
			// last. A null object is sent as IntPtr.Zero, so unused slots may be null.
			return Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_int_IntPtr_int_IntPtr_int_IntPtr_int_IntPtr_int_IntPtr_int_IntPtr (class_ptr, selMessageWithSelector_TypesAndArguments_Handle, selector.Handle, t1, p1 == null ? IntPtr.Zero : p1.Handle, t2, p2 == null ? IntPtr.Zero : p2.Handle, t3, p3 == null ? IntPtr.Zero : p3.Handle, t4, p4 == null ? IntPtr.Zero : p4.Handle, t5, p5 == null ? IntPtr.Zero : p5.Handle, t0, p0 == null ? IntPtr.Zero : p0.Handle));
		}

		static readonly IntPtr selMessageWithSelector_ObjectArguments_Handle = Selector.GetHandle (selMessageWithSelector_ObjectArguments_);
		static readonly IntPtr selMessageWithSelector_TypesAndArguments_Handle = Selector.GetHandle (selMessageWithSelector_TypesAndArguments_);

		public virtual NSError Error {
			[Export ("error")]
			get {
				NSError __retval;
				if (IsDirectBinding) {
					// GetNSObject yields null for a nil handle, so a null Error means the native
					// message returned no error object.
					__retval = Runtime.GetNSObject<NSError> (Messaging.IntPtr_objc_msgSend (this.Handle, selErrorHandle));
				} else {
					__retval = Runtime.GetNSObject<NSError> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selErrorHandle));
				}
				return __retval;
			}
		}

		public virtual int ErrorStatus {
			[Export ("errorStatus")]
			get {
				if (IsDirectBinding) {
					// The native return value is read directly as a 32-bit int.
					return Messaging.int_objc_msgSend (this.Handle, selErrorStatusHandle);
				} else {
					return Messaging.int_objc_msgSendSuper (this.SuperHandle, selErrorStatusHandle);
				}
			}
		}

		public virtual int MessageType {
			[Export ("messageType")]
			get {
				if (IsDirectBinding) {
					return Messaging.int_objc_msgSend (this.Handle, selMessageTypeHandle);
				} else {
					return Messaging.int_objc_msgSendSuper (this.SuperHandle, selMessageTypeHandle);
				}
			}
		}

		public virtual NSObject Object {
			[Export ("object")]
			get {
				NSObject __retval;
				if (IsDirectBinding) {
					// The untyped GetNSObject picks the wrapper type from the native object's
					// class, so callers must cast the result themselves.
					__retval = Runtime.GetNSObject (Messaging.IntPtr_objc_msgSend (this.Handle, selObjectHandle));
				} else {
					__retval = Runtime.GetNSObject (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selObjectHandle));
				}
				return __retval;
			}
		}

		public virtual NSObject OrderedValues {
			[Export ("orderedValues")]
			get {
				NSObject __retval;
				if (IsDirectBinding) {
					// As with Object, the wrapper type follows the native class, and a nil reply
					// gives null.
					__retval = Runtime.GetNSObject (Messaging.IntPtr_objc_msgSend (this.Handle, selOrderedValuesHandle));
				} else {
					__retval = Runtime.GetNSObject (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selOrderedValuesHandle));
				}
				return __retval;
			}
		}

		/// <summary>
		/// These handles are computed once, during type initialization, before any getter can use
		/// them.
		/// </summary>
		static readonly IntPtr selErrorHandle = Selector.GetHandle (selError);
		static readonly IntPtr selErrorStatusHandle = Selector.GetHandle (selErrorStatus);
		static readonly IntPtr selMessageTypeHandle = Selector.GetHandle (selMessageType);
		static readonly IntPtr selObjectHandle = Selector.GetHandle (selObject);
		static readonly IntPtr selOrderedValuesHandle = Selector.GetHandle (selOrderedValues);

		public static DTXMessage Create (string selector, string arg1)
		{
			return MessageWithSelector (new Selector (selector), arg1, IntPtr.Zero);
		}
	}
}
