using Foundation;
using ObjCRuntime;
using CoreSimulator;
using CoreGraphics;
#pragma warning disable 0169

#pragma warning disable 612

namespace CoreSimulator {
	// @interface DTDKApplicationItemBase : NSObject
	[BaseType (typeof (NSObject))]
	interface DTDKApplicationItemBase {
		// @property (readonly, copy, nonatomic) NSString * containerPath;
		[Export ("containerPath")]
		string ContainerPath { get; }

		// @property (readonly, copy, nonatomic) NSString * deviceIdentifier;
		[Export ("deviceIdentifier")]
		string DeviceIdentifier { get; }

		// @property (readonly, copy, nonatomic) NSString * identifier;
		[Export ("identifier")]
		string Identifier { get; }

		// @property (readonly, copy, nonatomic) NSString * name;
		[Export ("name")]
		string Name { get; }

		// @property (readonly, copy, nonatomic) NSString * subPath;
		[Export ("subPath")]
		string SubPath { get; }
	}
}
