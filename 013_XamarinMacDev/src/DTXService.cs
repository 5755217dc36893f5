/*
 * Binds the native DTXService class to a managed NSObject subclass with construction only. It
 * offers a default constructor that sends init, plus constructors for subclasses and for wrapping
 * existing native handles.
 */
using System;
using System.ComponentModel;

using CoreSimulator;

using ObjCRuntime;
using Foundation;

namespace Xamarin.MacDev {
	[Register ("DTXService", true)]
	public class DTXService : NSObject {
		static readonly IntPtr class_ptr = Class.GetHandle ("DTXService");

		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTXService () : base (NSObjectFlag.Empty)
		{
			// Direct sends are used only when the runtime type comes from the same assembly as
			// Messaging. Other subclasses send init through the superclass.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXService (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXService (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
	}
}
