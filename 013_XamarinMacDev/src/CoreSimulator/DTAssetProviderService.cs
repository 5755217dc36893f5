/*
 * A binding definition for a native service derived from DTXService, with one static call that
 * starts providing assets for a local application path over a connection.
 */
using System;
using Foundation;
using ObjCRuntime;
using CoreSimulator;
using CoreGraphics;
#pragma warning disable 0169

#pragma warning disable 612

namespace CoreSimulator {
	[BaseType (typeof (DTXService))]
	interface DTAssetProviderService {
		[Export ("beginProvidingAssetsForLocalApplication:connection:completion:")]
		[Static]
		void BeginProvidingAssetsForLocalApplication (NSString path, DTXConnection connection, Action completion);
	}
}
