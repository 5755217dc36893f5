/*
 * Binds two native simulator classes and one protocol to .NET through Xamarin.Mac message sends.
 * SimVerifier exposes a shared instance, fetched from the native class, and a verifyAll call.
 * SimulatorSessionDelegate is an abstract model that managed code subclasses to receive session
 * start and end callbacks. SimulatorSessionDelegateWrapper forwards those same two callbacks to a
 * native object that implements the protocol. In both NSObject subclasses each constructor sets
 * IsDirectBinding, and each call then sends either to Handle or, for subclasses from other
 * assemblies, to SuperHandle.
 */
using System;
using System.ComponentModel;
using Foundation;
using ObjCRuntime;
using Messaging = CoreSimulator.Messaging;

namespace Xamarin.MacDev
{
	[Register ("SimVerifier", true)]
	public class SimVerifier : NSObject {
		/// <summary>
		/// Selector and class handles are looked up once, when the type initializes, and reused by
		/// every call.
		/// </summary>
		static readonly IntPtr selSharedVerifierHandle = Selector.GetHandle ("sharedVerifier");
	    static readonly IntPtr selVerifyAllHandle = Selector.GetHandle ("verifyAll");
	    static readonly IntPtr class_ptr = Class.GetHandle ("SimVerifier");
	    
		private const string selSharedVerifier = "sharedVerifier";
		private const string selVerifyAll = "verifyAll";
		
		/// <summary>
		/// Returning the native class pointer makes the runtime create instances of the registered
		/// SimVerifier class rather than of NSObject.
		/// </summary>
		public override IntPtr ClassHandle { get { return class_ptr; } }		
		
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public SimVerifier () : base (NSObjectFlag.Empty)
	    {
			// A managed subclass declared in another assembly is not a direct binding, so init
			// goes through SuperHandle and reaches the native superclass implementation instead of
			// being dispatched back to the subclass.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimVerifier (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimVerifier (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		
		[Export ("verifyAll")]
		public virtual void VerifyAll ()
		{
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend (this.Handle, selVerifyAllHandle);
			} else {
				Messaging.void_objc_msgSendSuper (this.SuperHandle, selVerifyAllHandle);
			}
		}

		public static SimVerifier SharedVerifier {
			[Export ("sharedVerifier")]
			get {
				// GetNSObject reuses a live managed wrapper for the returned pointer or creates
				// one through the IntPtr constructor; a nil result gives null.
				var ret = Runtime.GetNSObject<SimVerifier> (Messaging.IntPtr_objc_msgSend (class_ptr, selSharedVerifierHandle));
				return ret;
			}
		}
	}

	[Model]
	[Protocol]
	[Register ("SimulatorSessionDelegate", false)]
	public abstract class SimulatorSessionDelegate : NSObject, ISimulatorSessionDelegate {
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		protected SimulatorSessionDelegate () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimulatorSessionDelegate (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimulatorSessionDelegate (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
	
		// -(void) session: (DTiPhoneSimulatorSession *) session didEndWithError: (NSError *) error;
		[Export ("session:didEndWithError:")]
		public abstract void SessionEnded (DTiPhoneSimulatorSession session, NSError error);
		
		// -(void) session: (DTiPhoneSimulatorSession *) session didStart: (BOOL) started  withError: (NSError *) error;
		[Export ("session:didStart:withError:")]
		public abstract void SessionStarted (DTiPhoneSimulatorSession session, bool started, NSError error);
	}

	/// <summary>
	/// Used when a native object implements the protocol without being a managed subclass, so calls
	/// are sent straight to its handle.
	/// </summary>
	internal sealed class SimulatorSessionDelegateWrapper : BaseWrapper, ISimulatorSessionDelegate {
		public SimulatorSessionDelegateWrapper (IntPtr handle)
			: base (handle, false)
		{
		}

		/// <summary>
		/// The owns flag is passed to BaseWrapper unchanged; the single-argument constructor always
		/// passes false.
		/// </summary>
		[Preserve (Conditional = true)]
		public SimulatorSessionDelegateWrapper (IntPtr handle, bool owns)
			: base (handle, owns)
		{
		}

		[Export ("session:didEndWithError:")]
		public void SessionEnded (DTiPhoneSimulatorSession session, NSError error)
		{
			if (session == null)
				throw new ArgumentNullException ("session");
			// The session must be non-null; a nil error is forwarded as a nil handle for a
			// session that ended normally.
			Messaging.void_objc_msgSend_IntPtr_IntPtr (this.Handle, Selector.GetHandle ("session:didEndWithError:"), session.Handle, error == null ? IntPtr.Zero : error.Handle);
		}

		[Export ("session:didStart:withError:")]
		public void SessionStarted (DTiPhoneSimulatorSession session, bool started, NSError error)
		{
			if (session == null)
				throw new ArgumentNullException ("session");
			// The started flag is passed as the native BOOL argument between the session and error
			// handles.
			Messaging.void_objc_msgSend_IntPtr_bool_IntPtr (this.Handle, Selector.GetHandle ("session:didStart:withError:"), session.Handle, started, error == null ? IntPtr.Zero : error.Handle);
		}
	}
}
