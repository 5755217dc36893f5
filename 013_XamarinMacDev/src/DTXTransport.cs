/*
 * Binds the native DTXTransport class with no members beyond construction: an init-sending default
 * constructor, a subclass constructor and a handle-wrapping constructor.
 */
using System;
using System.ComponentModel;

using CoreSimulator;

using ObjCRuntime;
using Foundation;

namespace Xamarin.MacDev {
	[Register ("DTXTransport", true)]
	public class DTXTransport : NSObject {
		static readonly IntPtr class_ptr = Class.GetHandle ("DTXTransport");

		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTXTransport () : base (NSObjectFlag.Empty)
		{
			// When the concrete type lives outside the bindings' assembly, init is sent via
			// objc_msgSendSuper so that the native base implementation handles it.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXTransport (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXTransport (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
	}
}
