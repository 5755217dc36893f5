/*
 * Wraps the native SimDeviceType class so managed code can read and change a simulator device
 * type's descriptive properties and list the device types the class knows about. Each instance
 * property sends its Objective-C selector, looked up once in the static fields. The selector goes
 * straight to the native object, or to the superclass implementation when the instance is a
 * subclass from another assembly. Class-level properties send their selectors to the class handle
 * instead of an instance. A few managed-only members turn native values into friendlier forms,
 * such as architecture names, and Dump prints every property to the console.
 */
using System;
using System.Linq;
using System.ComponentModel;
using ObjCRuntime;
using Foundation;
using System.Collections.Generic;
using CoreGraphics;
using CoreSimulator;

using Class=ObjCRuntime.Class;

namespace Xamarin.MacDev {
	/// <summary>
	/// Binds this managed type to the native class named SimDeviceType. The true flag marks it as a
	/// wrapper around an existing native class rather than a new class to create, so native objects
	/// of that class surface as instances of this type.
	/// </summary>
	[Register ("SimDeviceType", true)]
	public class SimDeviceType : NSObject, IDumpable {
		/// <summary>
		/// Selector handles are resolved once when the type loads and reused by every call. Getter
		/// selectors have no colon because they take no argument.
		/// </summary>
		static readonly IntPtr selAliases = Selector.GetHandle ("aliases");
		static readonly IntPtr selBundle = Selector.GetHandle ("bundle");
		static readonly IntPtr selCapabilities = Selector.GetHandle ("capabilities");
		static readonly IntPtr selDeviceClass = Selector.GetHandle ("deviceClass");
		static readonly IntPtr selEnvironment = Selector.GetHandle ("environment");
		/// <summary>
		/// The underscore in this name matches the native selector exactly, and the matching setter
		/// below keeps the same spelling. Changing either string sends a different selector.
		/// </summary>
		static readonly IntPtr selEnvironment_extra = Selector.GetHandle ("environment_extra");
		static readonly IntPtr selIdentifier = Selector.GetHandle ("identifier");
		static readonly IntPtr selMainScreenDPI = Selector.GetHandle ("mainScreenDPI");
		static readonly IntPtr selMainScreenScale = Selector.GetHandle ("mainScreenScale");
		static readonly IntPtr selMainScreenSize = Selector.GetHandle ("mainScreenSize");
		static readonly IntPtr selMaxRuntimeVersion = Selector.GetHandle ("maxRuntimeVersion");
		static readonly IntPtr selMinRuntimeVersion = Selector.GetHandle ("minRuntimeVersion");
		static readonly IntPtr selModelIdentifier = Selector.GetHandle ("modelIdentifier");
		static readonly IntPtr selName = Selector.GetHandle ("name");
		static readonly IntPtr selProductClass = Selector.GetHandle ("productClass");
		static readonly IntPtr selProductFamily = Selector.GetHandle ("productFamily");
		static readonly IntPtr selProductFamilyID = Selector.GetHandle ("productFamilyID");
		/// <summary>
		/// Setter selectors end in a colon because each takes exactly one argument. Every string
		/// must match the native selector name character for character.
		/// </summary>
		static readonly IntPtr selSetAliases_ = Selector.GetHandle ("setAliases:");
		static readonly IntPtr selSetBundle_ = Selector.GetHandle ("setBundle:");
		static readonly IntPtr selSetCapabilities_ = Selector.GetHandle ("setCapabilities:");
		static readonly IntPtr selSetDeviceClass_ = Selector.GetHandle ("setDeviceClass:");
		static readonly IntPtr selSetEnvironment_ = Selector.GetHandle ("setEnvironment:");
		static readonly IntPtr selSetEnvironment_extra_ = Selector.GetHandle ("setEnvironment_extra:");
		static readonly IntPtr selSetIdentifier_ = Selector.GetHandle ("setIdentifier:");
		static readonly IntPtr selSetMainScreenDPI_ = Selector.GetHandle ("setMainScreenDPI:");
		static readonly IntPtr selSetMainScreenScale_ = Selector.GetHandle ("setMainScreenScale:");
		static readonly IntPtr selSetMainScreenSize_ = Selector.GetHandle ("setMainScreenSize:");
		static readonly IntPtr selSetMaxRuntimeVersion_ = Selector.GetHandle ("setMaxRuntimeVersion:");
		static readonly IntPtr selSetMinRuntimeVersion_ = Selector.GetHandle ("setMinRuntimeVersion:");
		static readonly IntPtr selSetModelIdentifier_ = Selector.GetHandle ("setModelIdentifier:");
		static readonly IntPtr selSetName_ = Selector.GetHandle ("setName:");
		static readonly IntPtr selSetProductClass_ = Selector.GetHandle ("setProductClass:");
		static readonly IntPtr selSetSpringBoardConfigName_ = Selector.GetHandle ("setSpringBoardConfigName:");
		static readonly IntPtr selSetSupportedArchs_ = Selector.GetHandle ("setSupportedArchs:");
		static readonly IntPtr selSetSupportedDevices_ = Selector.GetHandle ("setSupportedDevices:");
		static readonly IntPtr selSetSupportedDeviceTypes_ = Selector.GetHandle ("setSupportedDeviceTypes:");
		static readonly IntPtr selSetSupportedDeviceTypesByAlias_ = Selector.GetHandle ("setSupportedDeviceTypesByAlias:");
		static readonly IntPtr selSetSupportedDeviceTypesByIdentifier_ = Selector.GetHandle ("setSupportedDeviceTypesByIdentifier:");
		static readonly IntPtr selSetSupportedDeviceTypesByName_ = Selector.GetHandle ("setSupportedDeviceTypesByName:");
		static readonly IntPtr selSetSupportedFeatures_ = Selector.GetHandle ("setSupportedFeatures:");
		static readonly IntPtr selSetSupportedFeaturesConditionalOnRuntime_ = Selector.GetHandle ("setSupportedFeaturesConditionalOnRuntime:");
		static readonly IntPtr selSetSupportedProductFamilyIDs_ = Selector.GetHandle ("setSupportedProductFamilyIDs:");
		static readonly IntPtr selSpringBoardConfigName = Selector.GetHandle ("springBoardConfigName");
		static readonly IntPtr selSupportedArchs = Selector.GetHandle ("supportedArchs");
		static readonly IntPtr selSupportedDevices = Selector.GetHandle ("supportedDevices");
		static readonly IntPtr selSupportedDeviceTypes = Selector.GetHandle ("supportedDeviceTypes");
		static readonly IntPtr selSupportedDeviceTypesByAlias = Selector.GetHandle ("supportedDeviceTypesByAlias");
		static readonly IntPtr selSupportedDeviceTypesByIdentifier = Selector.GetHandle ("supportedDeviceTypesByIdentifier");
		static readonly IntPtr selSupportedDeviceTypesByName = Selector.GetHandle ("supportedDeviceTypesByName");
		static readonly IntPtr selSupportedFeatures = Selector.GetHandle ("supportedFeatures");
		static readonly IntPtr selSupportedFeaturesConditionalOnRuntime = Selector.GetHandle ("supportedFeaturesConditionalOnRuntime");
		static readonly IntPtr selSupportedProductFamilyIDs = Selector.GetHandle ("supportedProductFamilyIDs");

		/// <summary>
		/// Native class handle. It is the receiver for every static property below and is returned
		/// by ClassHandle, so the runtime matches instances against the native class.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("SimDeviceType");

		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}
		
		/// <summary>
		/// Creates a new native instance. Passing NSObjectFlag.Empty to the base skips its default
		/// setup, so this constructor sends init itself and stores the returned handle through
		/// InitializeHandle.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public SimDeviceType ()
			: base (NSObjectFlag.Empty) {
			// IsDirectBinding is true only when the object's runtime type is declared in the same
			// assembly as CoreSimulator.Messaging. A subclass from another assembly gets false,
			// and every call then goes to the superclass through SuperHandle, so the subclass's
			// own exported overrides are not re-entered by these wrappers.
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				// For a subclass, init goes to the superclass implementation, and its result
				// becomes this object's handle.
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}
		
		/// <summary>
		/// Leaves handle setup to a subclass and only records which dispatch path later calls take.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimDeviceType (NSObjectFlag t) : base (t) {
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}
		
		/// <summary>
		/// Wraps an existing native object by its handle without sending init, as happens when
		/// native code hands back a SimDeviceType.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimDeviceType (IntPtr handle) : base (handle) {
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}
		
		/// <summary>
		/// Raw class-level dictionary keyed by device type name, kept internal. The public
		/// SupportedDeviceTypesByName property reads it and converts it into a managed Dictionary.
		/// </summary>
		internal static NSDictionary _SupportedDeviceTypesByName {
			[Export ("supportedDeviceTypesByName")]
			get {
				// The message goes to class_ptr, not an instance, so no dispatch choice is needed.
				// GetNSObject wraps the returned handle in a managed NSDictionary, or yields null
				// for a zero handle.
				var ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDeviceTypesByName));
				return ret;
			}
			
			[Export ("setSupportedDeviceTypesByName:")]
			set {
				// A null value is rejected with ArgumentNullException before value.Handle is read.
				// The same check guards every object-typed setter in this class.
				if (value == null)
					throw new ArgumentNullException ("value");
				CoreSimulator.Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDeviceTypesByName_, value.Handle);
			}
		}

		/// <summary>
		/// This property follows the pattern shared by every instance property here. The getter and
		/// setter each branch on IsDirectBinding and use objc_msgSend on Handle or
		/// objc_msgSendSuper on SuperHandle.
		/// </summary>
		public virtual NSArray Aliases {
			[Export ("aliases")]
			get {
				NSArray ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSArray> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selAliases));
				} else {
					ret = Runtime.GetNSObject<NSArray> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selAliases));
				}
				return ret;
			}
			
			[Export ("setAliases:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetAliases_, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetAliases_, value.Handle);
				}
			}
		}
		
		/// <summary>
		/// The native bundle comes back through GetNSObject as an NSBundle wrapper. Dump prints it
		/// through its ToString.
		/// </summary>
		public virtual NSBundle Bundle {
			[Export ("bundle")]
			get {
				NSBundle ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSBundle> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selBundle));
				} else {
					ret = Runtime.GetNSObject<NSBundle> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selBundle));
				}
				return ret;
			}
			
			[Export ("setBundle:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetBundle_, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetBundle_, value.Handle);
				}
			}
		}
		
		/// <summary>
		/// Capabilities are exposed as a raw NSDictionary. Dump prints it with the NSDictionary
		/// Dump extension at the caller's indent.
		/// </summary>
		public virtual NSDictionary Capabilities {
			[Export ("capabilities")]
			get {
				NSDictionary ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selCapabilities));
				} else {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selCapabilities));
				}
				return ret;
			}
			
			[Export ("setCapabilities:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetCapabilities_, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetCapabilities_, value.Handle);
				}
			}
		}
		
		/// <summary>
		/// Returns a Class wrapper rather than an NSObject, because the native value is a class
		/// pointer and not an instance.
		/// </summary>
		public virtual Class DeviceClass {
			[Export ("deviceClass")]
			get {
				IntPtr ret;
				if (IsDirectBinding) {
					ret = CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selDeviceClass);
				} else {
					ret = CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDeviceClass);
				}
				// A zero handle maps to null instead of a Class built around a zero pointer.
				return ret == IntPtr.Zero ? null : new Class (ret);
			}
			
			[Export ("setDeviceClass:")]
			set {
				// value.Handle is the native class pointer itself, passed as the single argument
				// of setDeviceClass:.
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDeviceClass_, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDeviceClass_, value.Handle);
				}
			}
		}
		
		/// <summary>
		/// Environment and EnvironmentExtra are two separate native dictionaries with their own
		/// selectors. Dump prints each one in a different way.
		/// </summary>
		public virtual NSDictionary Environment {
			[Export ("environment")]
			get {
				NSDictionary ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selEnvironment));
				} else {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selEnvironment));
				}
				return ret;
			}
			
			[Export ("setEnvironment:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetEnvironment_, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetEnvironment_, value.Handle);
				}
			}
		}
		
		public virtual NSDictionary EnvironmentExtra {
			[Export ("environment_extra")]
			get {
				NSDictionary ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selEnvironment_extra));
				} else {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selEnvironment_extra));
				}
				return ret;
			}
			
			[Export ("setEnvironment_extra:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetEnvironment_extra_, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetEnvironment_extra_, value.Handle);
				}
			}
		}
		
		/// <summary>
		/// String properties follow one shape. The getter converts the returned native string with
		/// NSString.FromHandle, and the setter builds a native copy for the send.
		/// </summary>
		public virtual string Identifier {
			[Export ("identifier")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selIdentifier));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selIdentifier));
				}
			}
			
			[Export ("setIdentifier:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				// CreateNative allocates a native string that this setter owns. It is released
				// with ReleaseNative right after the message is sent, on both dispatch paths.
				var arg0 = NSString.CreateNative (value);
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetIdentifier_, arg0);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetIdentifier_, arg0);
				}
				NSString.ReleaseNative (arg0);
			}
		}
		
		/// <summary>
		/// The selector returns a CGSize struct, not an object pointer, so the struct-returning
		/// messaging helpers are used here and in MainScreenSize.
		/// </summary>
		public virtual CGSize MainScreenDPI {
			[Export ("mainScreenDPI")]
			get {
				if (IsDirectBinding) {
					if (IntPtr.Size == 8) {
						return CoreSimulator.Messaging.CGSize_objc_msgSend (this.Handle, selMainScreenDPI);
					} else {
						return CoreSimulator.Messaging.CGSize_objc_msgSend (this.Handle, selMainScreenDPI);
					}
				} else {
					if (IntPtr.Size == 8) {
						return CoreSimulator.Messaging.CGSize_objc_msgSendSuper (this.SuperHandle, selMainScreenDPI);
					} else {
						return CoreSimulator.Messaging.CGSize_objc_msgSendSuper (this.SuperHandle, selMainScreenDPI);
					}
				}
			}
			
			// The CGSize is passed by value through the CGSize-argument helper. No null check
			// applies because a struct cannot be null.
			[Export ("setMainScreenDPI:")]
			set {
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_CGSize (this.Handle, selSetMainScreenDPI_, value);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_CGSize (this.SuperHandle, selSetMainScreenDPI_, value);
				}
			}
		}
		
		/// <summary>
		/// Scale is read and written as a 32-bit float through float-typed helpers, and is printed
		/// unchanged by Dump.
		/// </summary>
		public virtual float MainScreenScale {
			[Export ("mainScreenScale")]
			get {
				if (IsDirectBinding) {
					return CoreSimulator.Messaging.float_objc_msgSend (this.Handle, selMainScreenScale);
				} else {
					return CoreSimulator.Messaging.float_objc_msgSendSuper (this.SuperHandle, selMainScreenScale);
				}
			}
			
			[Export ("setMainScreenScale:")]
			set {
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_float (this.Handle, selSetMainScreenScale_, value);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_float (this.SuperHandle, selSetMainScreenScale_, value);
				}
			}
		}
		
		public virtual CGSize MainScreenSize {
			[Export ("mainScreenSize")]
			get {
				if (IsDirectBinding) {
					if (IntPtr.Size == 8) {
						return CoreSimulator.Messaging.CGSize_objc_msgSend (this.Handle, selMainScreenSize);
					} else {
						return CoreSimulator.Messaging.CGSize_objc_msgSend (this.Handle, selMainScreenSize);
					}
				} else {
					if (IntPtr.Size == 8) {
						return CoreSimulator.Messaging.CGSize_objc_msgSendSuper (this.SuperHandle, selMainScreenSize);
					} else {
						return CoreSimulator.Messaging.CGSize_objc_msgSendSuper (this.SuperHandle, selMainScreenSize);
					}
				}
			}
			
			[Export ("setMainScreenSize:")]
			set {
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_CGSize (this.Handle, selSetMainScreenSize_, value);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_CGSize (this.SuperHandle, selSetMainScreenSize_, value);
				}
			}
		}
		
		/// <summary>
		/// Read and written as an unsigned 32-bit integer. Dump prints the raw number with no
		/// conversion to a dotted version.
		/// </summary>
		public virtual uint MaxRuntimeVersion {
			[Export ("maxRuntimeVersion")]
			get {
				if (IsDirectBinding) {
					return CoreSimulator.Messaging.UInt32_objc_msgSend (this.Handle, selMaxRuntimeVersion);
				} else {
					return CoreSimulator.Messaging.UInt32_objc_msgSendSuper (this.SuperHandle, selMaxRuntimeVersion);
				}
			}
			
			[Export ("setMaxRuntimeVersion:")]
			set {
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_UInt32 (this.Handle, selSetMaxRuntimeVersion_, value);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_UInt32 (this.SuperHandle, selSetMaxRuntimeVersion_, value);
				}
			}
		}
		
		/// <summary>
		/// Same uint handling as MaxRuntimeVersion, using its own pair of selectors.
		/// </summary>
		public virtual uint MinRuntimeVersion {
			[Export ("minRuntimeVersion")]
			get {
				if (IsDirectBinding) {
					return CoreSimulator.Messaging.UInt32_objc_msgSend (this.Handle, selMinRuntimeVersion);
				} else {
					return CoreSimulator.Messaging.UInt32_objc_msgSendSuper (this.SuperHandle, selMinRuntimeVersion);
				}
			}
			
			[Export ("setMinRuntimeVersion:")]
			set {
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_UInt32 (this.Handle, selSetMinRuntimeVersion_, value);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_UInt32 (this.SuperHandle, selSetMinRuntimeVersion_, value);
				}
			}
		}
		
		/// <summary>
		/// Same string pattern as Identifier. The setter rejects null before creating the native
		/// string.
		/// </summary>
		public virtual string ModelIdentifier {
			[Export ("modelIdentifier")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selModelIdentifier));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selModelIdentifier));
				}
			}
			
			[Export ("setModelIdentifier:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				var arg0 = NSString.CreateNative (value);
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetModelIdentifier_, arg0);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetModelIdentifier_, arg0);
				}
				NSString.ReleaseNative (arg0);
			}
		}
		
		/// <summary>
		/// The device type name. It is also the key shape used by the class-level dictionary that
		/// SupportedDeviceTypesByName converts.
		/// </summary>
		public virtual string Name {
			[Export ("name")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selName));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selName));
				}
			}
			
			[Export ("setName:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				var arg0 = NSString.CreateNative (value);
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetName_, arg0);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetName_, arg0);
				}
				NSString.ReleaseNative (arg0);
			}
		}
		
		/// <summary>
		/// Uses the same get and set string pattern as the other string properties.
		/// </summary>
		public virtual string ProductClass {
			[Export ("productClass")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selProductClass));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selProductClass));
				}
			}
			
			[Export ("setProductClass:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				var arg0 = NSString.CreateNative (value);
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetProductClass_, arg0);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetProductClass_, arg0);
				}
				NSString.ReleaseNative (arg0);
			}
		}
		
		/// <summary>
		/// Read-only, since no setter selector exists for productFamily in the static fields above.
		/// </summary>
		public virtual string ProductFamily {
			[Export ("productFamily")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selProductFamily));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selProductFamily));
				}
			}
		}
		
		/// <summary>
		/// The native int is cast straight to AppleDeviceFamily. A value with no matching member
		/// still casts, and ToString prints it as its number, which is what Dump then shows.
		/// </summary>
		public virtual AppleDeviceFamily ProductFamilyId {
			[Export ("productFamilyID")]
			get {
				if (IsDirectBinding) {
					return (AppleDeviceFamily) CoreSimulator.Messaging.int_objc_msgSend (this.Handle, selProductFamilyID);
				} else {
					return (AppleDeviceFamily) CoreSimulator.Messaging.int_objc_msgSendSuper (this.SuperHandle, selProductFamilyID);
				}
			}
		}
		
		/// <summary>
		/// The setter follows the same CreateNative and ReleaseNative sequence as Identifier.
		/// </summary>
		public virtual string SpringBoardConfigName {
			[Export ("springBoardConfigName")]
			get {
				if (IsDirectBinding) {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSpringBoardConfigName));
				} else {
					return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSpringBoardConfigName));
				}
			}
			
			[Export ("setSpringBoardConfigName:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				var arg0 = NSString.CreateNative (value);
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSpringBoardConfigName_, arg0);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSpringBoardConfigName_, arg0);
				}
				NSString.ReleaseNative (arg0);
			}
		}
		
		/// <summary>
		/// ArrayFromHandle turns the native array into a managed NSNumber array.
		/// SupportedArchitectures maps these numbers to names.
		/// </summary>
		public virtual NSNumber [] SupportedArch {
			[Export ("supportedArchs")]
			get {
				NSNumber[] ret;
				if (IsDirectBinding) {
					ret = NSArray.ArrayFromHandle<NSNumber> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedArchs));
				} else {
					ret = NSArray.ArrayFromHandle<NSNumber> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedArchs));
				}
				return ret;
			}
			
			[Export ("setSupportedArchs:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				// FromNSObjects builds a temporary native array just for this call, and the
				// wrapper is disposed once the message returns.
				var arg0 = NSArray.FromNSObjects (value);
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSupportedArchs_, arg0.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSupportedArchs_, arg0.Handle);
				}
				arg0.Dispose ();
			}
		}
		
		/// <summary>
		/// Class-level list sent to class_ptr. It is returned as an untyped NSArray, unlike
		/// SupportedDeviceTypes.
		/// </summary>
		public static NSArray SupportedDevices {
			[Export ("supportedDevices")]
			get {
				var ret = Runtime.GetNSObject<NSArray> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDevices));
				return ret;
			}
			
			[Export ("setSupportedDevices:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				CoreSimulator.Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDevices_, value.Handle);
			}
		}
		
		/// <summary>
		/// Class-level list of every device type, returned as typed SimDeviceType wrappers built by
		/// ArrayFromHandle.
		/// </summary>
		public static SimDeviceType[] SupportedDeviceTypes {
			[Export ("supportedDeviceTypes")]
			get {
				var ret = NSArray.ArrayFromHandle<SimDeviceType> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDeviceTypes));
				return ret;
			}
			
			[Export ("setSupportedDeviceTypes:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				// As with SupportedArch, the managed array is copied into a temporary NSArray.
				// That wrapper is disposed after the class receives it.
				var arg0 = NSArray.FromNSObjects (value);
				CoreSimulator.Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDeviceTypes_, arg0.Handle);
				arg0.Dispose ();
			}
		}
		
		/// <summary>
		/// Class-level dictionary keyed by alias. Unlike the name-keyed one, it stays an
		/// NSDictionary with no managed conversion.
		/// </summary>
		public static NSDictionary SupportedDeviceTypesByAlias {
			[Export ("supportedDeviceTypesByAlias")]
			get {
				var ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDeviceTypesByAlias));
				return ret;
			}
			
			[Export ("setSupportedDeviceTypesByAlias:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				CoreSimulator.Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDeviceTypesByAlias_, value.Handle);
			}
		}
		
		/// <summary>
		/// Class-level dictionary keyed by identifier. It is exposed raw, like the alias-keyed
		/// dictionary.
		/// </summary>
		public static NSDictionary SupportedDeviceTypesByIdentifier {
			[Export ("supportedDeviceTypesByIdentifier")]
			get {
				var ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDeviceTypesByIdentifier));
				return ret;
			}
			
			[Export ("setSupportedDeviceTypesByIdentifier:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				CoreSimulator.Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDeviceTypesByIdentifier_, value.Handle);
			}
		}
		
		/// <summary>
		/// Feature flags are kept as a raw NSDictionary. Dump prints only the runtime-conditional
		/// set, not this one.
		/// </summary>
		public virtual NSDictionary SupportedFeatures {
			[Export ("supportedFeatures")]
			get {
				NSDictionary ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedFeatures));
				} else {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedFeatures));
				}
				return ret;
			}
			
			[Export ("setSupportedFeatures:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSupportedFeatures_, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSupportedFeatures_, value.Handle);
				}
			}
		}
		
		/// <summary>
		/// A separate dictionary from SupportedFeatures, with its own selector pair. Dump prints it
		/// first.
		/// </summary>
		public virtual NSDictionary SupportedFeaturesConditionalOnRuntime {
			[Export ("supportedFeaturesConditionalOnRuntime")]
			get {
				NSDictionary ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedFeaturesConditionalOnRuntime));
				} else {
					ret = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedFeaturesConditionalOnRuntime));
				}
				return ret;
			}
			
			[Export ("setSupportedFeaturesConditionalOnRuntime:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSupportedFeaturesConditionalOnRuntime_, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSupportedFeaturesConditionalOnRuntime_, value.Handle);
				}
			}
		}
		
		/// <summary>
		/// The native selector spells this IDs, while the property is named IDS. Only the selector
		/// strings reach the native side.
		/// </summary>
		public virtual NSArray SupportedProductFamilyIDS {
			[Export ("supportedProductFamilyIDs")]
			get {
				NSArray ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSArray> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedProductFamilyIDs));
				} else {
					ret = Runtime.GetNSObject<NSArray> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedProductFamilyIDs));
				}
				return ret;
			}
			
			[Export ("setSupportedProductFamilyIDs:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSupportedProductFamilyIDs_, value.Handle);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSupportedProductFamilyIDs_, value.Handle);
				}
			}
		}

		/// <summary>
		/// Converts the internal class-level NSDictionary into a managed Dictionary with
		/// ToStringDictionary on every read.
		/// </summary>
		public static Dictionary<string, SimDeviceType> SupportedDeviceTypesByName {
			get {
				return _SupportedDeviceTypesByName.ToStringDictionary<SimDeviceType> ();
			}

		}

		/// <summary>
		/// Maps each native architecture number to a name. The number 7 gives "i386", 0x1000007
		/// gives "x86_64", and any other value N gives "unknown: N". For example, [7, 0x1000007]
		/// becomes {"i386", "x86_64"}, and a lone 18 becomes {"unknown: 18"}.
		/// </summary>
		public string [] SupportedArchitectures {
			get {
				var nums = SupportedArch;
				// Count here is the LINQ extension over the array. The result has one string per
				// native entry, in the same order.
				var ret = new string [nums.Count ()];
				for (int i = 0; i < ret.Length; i++) {
					var num = nums [i];
					// Each NSNumber is read as a signed 32-bit int, so 0x1000007 arrives as
					// 16777223 and matches the second case.
					switch (num.Int32Value) {
					case 7:
						ret [i] = "i386";
						break;
					case 0x1000007: // CPU_TYPE_X86_64
						ret [i] = "x86_64";
						break;
					default:
						ret [i] = string.Format ("unknown: {0}", num.Int32Value);
						break;
					}
				}
				return ret;
			}
		}

		/// <summary>
		/// True when any entry maps to "x86_64". For example, {"i386", "x86_64"} gives true and
		/// {"i386"} alone gives false. Each read queries supportedArchs again through
		/// SupportedArchitectures.
		/// </summary>
		public bool Supports64Bits {
			get {
				return Array.IndexOf (SupportedArchitectures, "x86_64") >= 0;
			}
		}

		/// <summary>
		/// Writes every property to the console, each prefixed with indent. Collections are printed
		/// through their own Dump extensions, and plain values through Console.WriteLine format
		/// strings.
		/// </summary>
		public void Dump (string indent)
		{
			Console.WriteLine (indent + "DeviceType.SupportedFeaturesConditionalOnRuntime:");
			SupportedFeaturesConditionalOnRuntime.Dump (indent);
			Console.WriteLine (indent + "DeviceType.Aliases:");
			Aliases.Dump (indent);
			Console.WriteLine (indent + "DeviceType.EnvironmentExtra:");
			EnvironmentExtra.Dump (indent);
			Console.WriteLine (indent + "DeviceType.ProductClass: {0}", ProductClass);
			Console.WriteLine (indent + "DeviceType.SpringBoardConfigName: {0}", SpringBoardConfigName);
			Console.WriteLine (indent + "DeviceType.MaxRuntimeVersion: {0}", MaxRuntimeVersion);
			Console.WriteLine (indent + "DeviceType.MinRuntimeVersion: {0}", MinRuntimeVersion);
			Console.WriteLine (indent + "DeviceType.Bundle: {0}", Bundle);
			Console.WriteLine (indent + "DeviceType.DeviceClass: {0}", DeviceClass.Name);
			// Environment uses a different Dump overload that takes a title and a width. The width
			// is indent.Length + 4, so a four-space indent gives 8.
			Environment.Dump ("Environment", indent.Length + 4);
			Console.WriteLine (indent + "DeviceType.Capabilities:");
			Capabilities.Dump (indent);

			Console.WriteLine (indent + "DeviceType.SupportedProductFamilyIDS:");
			SupportedProductFamilyIDS.Dump (indent);

			// Entries marked with an asterisk are computed in managed code from supportedArchs
			// rather than read from a selector of their own.
			Console.WriteLine (indent + "DeviceType.SupportedArchitectures*: {0}", string.Join (", ", SupportedArchitectures));
			Console.WriteLine (indent + "DeviceType.Supports64bits*: {0}", Supports64Bits);
			Console.WriteLine (indent + "DeviceType.ModelIdentifier: {0}", ModelIdentifier);
			Console.WriteLine (indent + "DeviceType.Identifier: {0}", Identifier);
			Console.WriteLine (indent + "DeviceType.Name: {0}", Name);

			Console.WriteLine (indent + "DeviceType.ProductFamily: {0}", ProductFamily);
			Console.WriteLine (indent + "DeviceType.ProductFamilyId: {0}", ProductFamilyId);
			// The CGSize values print through their ToString, and the scale prints as a plain
			// float.
			Console.WriteLine (indent + "DeviceType.MainScreenDPI: {0}", MainScreenDPI);
			Console.WriteLine (indent + "DeviceType.MainScreenSize: {0}", MainScreenSize);
			Console.WriteLine (indent + "DeviceType.MainScreenScale: {0}", MainScreenScale);
		}
	}
}
