/*
 * Bridges Objective-C blocks and managed delegates in both directions for three callback shapes.
 * Each SD* class holds a static, natively callable Handler that reads the managed delegate stored
 * in a block's Target and calls it. Native handles are turned into managed objects with
 * Runtime.GetNSObject along the way. Each NID* class wraps a native block for managed use: it
 * copies the block, gets a delegate for its invoke function, passes the copy back on each call,
 * and releases it when finalized.
 */
using System;
using System.Runtime.InteropServices;
using Foundation;
using Xamarin.MacDev;

namespace ObjCRuntime {
	internal static class Trampolines {
		/// <summary>
		/// Block copy and release come from libobjc; each NID* wrapper calls copy once in its
		/// constructor and release once in its finalizer.
		/// </summary>
		[DllImport ("/usr/lib/libobjc.dylib")]
		extern static IntPtr _Block_copy (IntPtr ptr);

		[DllImport ("/usr/lib/libobjc.dylib")]
		extern static void _Block_release (IntPtr ptr);

		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		internal unsafe delegate void DAction (IntPtr block);

		internal static class SDAction {
			[MonoPInvokeCallback (typeof (DAction))]
			static unsafe void Invoke (IntPtr block)
			{
				var descriptor = (BlockLiteral *) block;
				// Target holds the managed delegate stored in the block; when it is null the call
				// does nothing.
				var del = (System.Action) (descriptor->Target);
				if (del != null) {
					del ();
				}
			}
			/// <summary>
			/// The static readonly field keeps the delegate from being garbage-collected while
			/// native code may still call the function pointer made from it.
			/// </summary>
			internal static readonly DAction Handler = Invoke;
		}

		internal class NIDAction {
			IntPtr blockPtr;
			DAction invoker;

			[Preserve (Conditional=true)]
			public unsafe NIDAction (BlockLiteral *block)
			{
				// Copying lets the block outlive the call that handed it over; the matching
				// release is in the finalizer.
				blockPtr = _Block_copy ((IntPtr) block);
				// Gets the block's native invoke function as a delegate. Invoke then passes the
				// copied block pointer as the first argument, as block invoke functions expect.
				invoker = block->GetDelegateForBlock<DAction> ();
			}

			[Preserve (Conditional=true)]
			~NIDAction ()
			{
				_Block_release (blockPtr);
			}

			[Preserve (Conditional=true)]
			void Invoke ()
			{
				invoker (blockPtr);
			}
		}

		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		internal unsafe delegate void DActionArity1V0 (IntPtr block, IntPtr obj);

		internal static class SDActionArity1V0 {
			[MonoPInvokeCallback (typeof (DActionArity1V0))]
			static unsafe void Invoke (IntPtr block, IntPtr obj)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action<DTXMessage>) (descriptor->Target);
				if (del != null) {
					// The native handle is turned into a managed DTXMessage before the delegate
					// runs.
					del (Runtime.GetNSObject<DTXMessage> (obj));
				}
			}
			internal static readonly DActionArity1V0 Handler = Invoke;
		}

		internal class NIDActionArity1V0 {
			IntPtr blockPtr;
			DActionArity1V0 invoker;

			[Preserve (Conditional=true)]
			public unsafe NIDActionArity1V0 (BlockLiteral *block)
			{
				blockPtr = _Block_copy ((IntPtr) block);
				invoker = block->GetDelegateForBlock<DActionArity1V0> ();
			}

			[Preserve (Conditional=true)]
			~NIDActionArity1V0 ()
			{
				_Block_release (blockPtr);
			}

			[Preserve (Conditional=true)]
			void Invoke (DTXMessage obj)
			{
				// A null message is sent as IntPtr.Zero.
				invoker (blockPtr, obj == null ? IntPtr.Zero : obj.Handle);
			}
		}

		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		internal unsafe delegate void DApplicationsFetchedCallback (IntPtr block, nint numberA, IntPtr applications, nint numberB);

		internal static class SDApplicationsFetchedCallback {
			[MonoPInvokeCallback (typeof (DApplicationsFetchedCallback))]
			static unsafe void Invoke (IntPtr block, nint numberA, IntPtr applications, nint numberB)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (ApplicationsFetchedCallback) (descriptor->Target);
				if (del != null) {
					del (numberA, Runtime.GetNSObject<NSSet> (applications), numberB);
				}
			}
			internal static readonly DApplicationsFetchedCallback Handler = Invoke;
		}

		internal class NIDApplicationsFetchedCallback {
			IntPtr blockPtr;
			DApplicationsFetchedCallback invoker;

			[Preserve (Conditional=true)]
			public unsafe NIDApplicationsFetchedCallback (BlockLiteral *block)
			{
				blockPtr = _Block_copy ((IntPtr) block);
				invoker = block->GetDelegateForBlock<DApplicationsFetchedCallback> ();
			}

			[Preserve (Conditional=true)]
			~NIDApplicationsFetchedCallback ()
			{
				_Block_release (blockPtr);
			}

			[Preserve (Conditional=true)]
			void Invoke (nint numberA, NSSet applications, nint numberB)
			{
				// A null set is sent as IntPtr.Zero; both counts pass through unchanged.
				invoker (blockPtr, numberA, applications == null ? IntPtr.Zero : applications.Handle, numberB);
			}
		}
	}
}
