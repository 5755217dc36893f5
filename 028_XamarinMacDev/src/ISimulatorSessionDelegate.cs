/*
 * Binds an Objective-C protocol so managed code can receive the simulator session's start and end
 * callbacks. The attributes tie each method to its native selector and parameter types.
 */
using System;
using Foundation;
using ObjCRuntime;

namespace Xamarin.MacDev {
	/// <summary>
	/// Both members are marked required, so an implementation must supply both selectors. Preserve
	/// with Conditional set keeps a member only when the linker keeps its declaring type.
	/// </summary>
	[Protocol (Name = "SimulatorSessionDelegate", WrapperType = typeof (SimulatorSessionDelegateWrapper))]
	[ProtocolMember (IsRequired = true, IsProperty = false, IsStatic = false, Name = "SessionEnded", Selector = "session:didEndWithError:", ParameterType = new Type [] { typeof (DTiPhoneSimulatorSession), typeof (NSError) }, ParameterByRef = new bool [] { false, false })]
	[ProtocolMember (IsRequired = true, IsProperty = false, IsStatic = false, Name = "SessionStarted", Selector = "session:didStart:withError:", ParameterType = new Type [] { typeof (DTiPhoneSimulatorSession), typeof (bool), typeof (NSError) }, ParameterByRef = new bool [] { false, false, false })]
	public interface ISimulatorSessionDelegate : INativeObject, IDisposable {

		// -(void)session:(DTiPhoneSimulatorSession *)session didEndWithError:(NSError *)error;
		[Export ("session:didEndWithError:")]
		[Preserve (Conditional = true)]
		void SessionEnded (DTiPhoneSimulatorSession session, NSError error);

		// -(void)session:(DTiPhoneSimulatorSession *)session didStart:(BOOL)started withError:(NSError *)error;
		[Export ("session:didStart:withError:")]
		[Preserve (Conditional = true)]
		void SessionStarted (DTiPhoneSimulatorSession session, bool started, NSError error);
	}
}
