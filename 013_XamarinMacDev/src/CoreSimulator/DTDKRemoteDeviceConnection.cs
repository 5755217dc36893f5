using System;
using Foundation;
using ObjCRuntime;
using CoreSimulator;
using CoreGraphics;
#pragma warning disable 0169

#pragma warning disable 612

namespace CoreSimulator {
	// @interface DTDKRemoteDeviceConnection : NSObject
	[BaseType (typeof (NSObject))]
	interface DTDKRemoteDeviceConnection {
		// @property (readonly, copy) NSString * companionIdentifier;
		[Export ("companionIdentifier")]
		string CompanionIdentifier { get; }

		// @property (readonly, copy) NSString * identifier;
		[Export ("identifier")]
		string Identifier { get; }

		// +(DTDKRemoteDeviceConnection *)connectionForDeviceRef:(long long)arg1;
		[Static]
		[Export ("connectionForDeviceRef:")]
		DTDKRemoteDeviceConnection ConnectionForDeviceRef (nint am_device_handle);

		// +(void)startServiceBrowsers;
		[Static]
		[Export ("startServiceBrowsers")]
		void StartServiceBrowsers ();
	}
}
