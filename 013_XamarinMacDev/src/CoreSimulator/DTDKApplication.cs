/*
 * A binding definition for a native application item derived from DTDKApplicationItemBase,
 * exposing its bundle identifier, executable name, encryption flag and plist dictionary as
 * read-only properties.
 */
using Foundation;
using ObjCRuntime;
using CoreSimulator;
using CoreGraphics;
#pragma warning disable 0169

#pragma warning disable 612

namespace CoreSimulator {
	// @interface DTDKApplication : DTDKApplicationItemBase
	[BaseType (typeof (DTDKApplicationItemBase))]
	interface DTDKApplication {

		// @property (readonly, copy) NSString * bundleIdentifier;
		[Export ("bundleIdentifier")]
		string BundleIdentifier { get; }

		// @property (readonly, copy) NSString * executableName;
		[Export ("executableName")]
		string ExecutableName { get; }

		// @property (readonly, nonatomic) BOOL isFairPlayEncrypted;
		[Export ("isFairPlayEncrypted")]
		bool IsFairPlayEncrypted {
			// Bind sets the getter's Objective-C selector explicitly to isFairPlayEncrypted.
			[Bind ("isFairPlayEncrypted")]
			get;
		}

		[Export ("plist")]
		NSDictionary PList { get; }
	}
}
