/*
 * Wraps six native developer-tooling classes for managed callers: simulator SDK roots, developer
 * path lookups, device-support disk images, file paths, futures and platforms. Each wrapper looks
 * up its native class and selector handles once, when its static fields initialize. Each member
 * then turns managed arguments into native handles, sends one Objective-C message through
 * CoreSimulator.Messaging, and wraps the returned handle with the Runtime, NSArray or NSString
 * helpers. Instance members send either to the object or to its superclass, as decided by the
 * IsDirectBinding value that every constructor sets. Static members always message the class
 * handle.
 */
using System;
using System.ComponentModel;
using Foundation;
using ObjCRuntime;

namespace Xamarin.MacDev {
    /// <summary>
    /// Register ties this managed type to the native class of the same name, and the true flag
    /// marks it as a wrapper of an existing native class rather than a new class to create.
    /// </summary>
    [Register ("DTiPhoneSimulatorSystemRoot", true)]
    public class DTiPhoneSimulatorSystemRoot : NSObject {
        /// <summary>
        /// Reports the native class this wrapper stands for, using the handle cached once in
        /// class_ptr.
        /// </summary>
        public override IntPtr ClassHandle { get { return class_ptr; } }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [Export ("init")]
        public DTiPhoneSimulatorSystemRoot () : base (NSObjectFlag.Empty)
        {
            // IsDirectBinding is true only when the object's runtime type lives in the assembly
            // held by CoreSimulator.Messaging.this_assembly. A subclass declared in another
            // assembly gets false, and every instance member then sends to SuperHandle, so the
            // bound native implementation runs instead of the call looping back into a managed
            // override.
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
            if (IsDirectBinding) {
                // base (NSObjectFlag.Empty) leaves initialization to this constructor. The handle
                // that init returns becomes this wrapper's handle, because an initializer may
                // return a different object, and the selector name lets InitializeHandle name the
                // initializer that was used.
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle,Selector.GetHandle ("init")), "init");
            } else {
                // For a subclass from another assembly, init goes to the superclass so the native
                // initializer runs rather than a managed one.
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle,Selector.GetHandle ("init")), "init");
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected DTiPhoneSimulatorSystemRoot (NSObjectFlag t) : base (t)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected internal DTiPhoneSimulatorSystemRoot (IntPtr handle) : base (handle)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        /// <summary>
        /// These static fields read constants declared below them. That works because const strings
        /// are substituted at compile time, so each selector handle is resolved once, when the type
        /// initializes, and then reused by every call.
        /// </summary>
        static readonly IntPtr selDefaultRootHandle = Selector.GetHandle (selDefaultRoot);
        const string selDefaultRoot = "defaultRoot";
        static readonly IntPtr selInitWithSDKPath_Handle = Selector.GetHandle (selInitWithSDKPath_);
        const string selInitWithSDKPath_ = "initWithSDKPath:";
        static readonly IntPtr selKnownRootsHandle = Selector.GetHandle (selKnownRoots);
        const string selKnownRoots = "knownRoots";
        static readonly IntPtr selRootWithSDKVersion_Handle = Selector.GetHandle (selRootWithSDKVersion_);
        const string selRootWithSDKVersion_ = "rootWithSDKVersion:";
        static readonly IntPtr selSdkDisplayNameHandle = Selector.GetHandle (selSdkDisplayName);
        const string selSdkDisplayName = "sdkDisplayName";
        static readonly IntPtr selSdkRootPathHandle = Selector.GetHandle (selSdkRootPath);
        const string selSdkRootPath = "sdkRootPath";
        static readonly IntPtr selSdkVersionHandle = Selector.GetHandle (selSdkVersion);
        const string selSdkVersion = "sdkVersion";
        static readonly IntPtr selSetSdkDisplayName_Handle = Selector.GetHandle (selSetSdkDisplayName_);
        const string selSetSdkDisplayName_ = "setSdkDisplayName:";
        static readonly IntPtr selSetSdkRootPath_Handle = Selector.GetHandle (selSetSdkRootPath_);
        const string selSetSdkRootPath_ = "setSdkRootPath:";
        static readonly IntPtr selSetSdkVersion_Handle = Selector.GetHandle (selSetSdkVersion_);
        const string selSetSdkVersion_ = "setSdkVersion:";
        /// <summary>
        /// Resolved by name once. ClassHandle returns it, and every static member of this type
        /// sends its message to it.
        /// </summary>
        static readonly IntPtr class_ptr = Class.GetHandle ("DTiPhoneSimulatorSystemRoot");

        [Export ("initWithSDKPath:")]
        public DTiPhoneSimulatorSystemRoot (string path) : base (NSObjectFlag.Empty)
        {
            // The null check comes before CreateNative, so a rejected call leaves no native string
            // behind to release.
            if (path == null)
                throw new ArgumentNullException ("path");
            // CreateNative makes a temporary native string that this constructor owns. It is
            // released only after the init send, because the native initializer reads it during
            // that call.
            var arg0 = NSString.CreateNative (path);
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
            if (IsDirectBinding) {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr (this.Handle, selInitWithSDKPath_Handle, arg0), selInitWithSDKPath_);
            } else {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper_IntPtr (this.SuperHandle, selInitWithSDKPath_Handle, arg0), selInitWithSDKPath_);
            }
            NSString.ReleaseNative (arg0);
        }

        [Export ("rootWithSDKVersion:")]
        public static DTiPhoneSimulatorSystemRoot FromVersion (string version)
        {
            if (version == null)
                throw new ArgumentNullException ("version");

            var arg0 = NSString.CreateNative (version);
            // The reply is wrapped before arg0 is released. The wrapper holds only the returned
            // handle, so releasing the argument string afterwards does not touch it.
            var obj = Runtime.GetNSObject<DTiPhoneSimulatorSystemRoot> (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr (class_ptr, selRootWithSDKVersion_Handle, arg0));
            NSString.ReleaseNative (arg0);
            return obj;
        }

        public static DTiPhoneSimulatorSystemRoot DefaultRoot {
            [Export ("defaultRoot")]
            get {
                // This message goes to class_ptr rather than to an instance, so no IsDirectBinding
                // choice is needed.
                var ret = Runtime.GetNSObject<DTiPhoneSimulatorSystemRoot> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selDefaultRootHandle));
                return ret;
            }
        }

        public static DTiPhoneSimulatorSystemRoot[] KnownRoots {
            [Export ("knownRoots")]
            get {
                // ArrayFromHandle turns the returned native array into a managed array that holds
                // one wrapper for each element, in the array's order.
                DTiPhoneSimulatorSystemRoot[] ret = NSArray.ArrayFromHandle<DTiPhoneSimulatorSystemRoot> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selKnownRootsHandle));
                return ret;
            }
        }

        public virtual string SDKDisplayName {
            // Each string getter turns the returned native string handle into a managed string
            // with NSString.FromHandle.
            [Export ("sdkDisplayName")]
            get {
                if (IsDirectBinding) {
                    return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSdkDisplayNameHandle));
                } else {
                    return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSdkDisplayNameHandle));
                }
            }
            [Export ("setSdkDisplayName:")]
            set {
                // Each setter rejects null instead of sending nil, so a property cannot be cleared
                // through this binding.
                if (value == null)
                    throw new ArgumentNullException ("value");
                // Each setter follows the same order: it creates the native string, sends it
                // directly or to the superclass depending on IsDirectBinding, and then releases
                // it.
                var arg0 = NSString.CreateNative (value);
                if (IsDirectBinding) {
                    CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSdkDisplayName_Handle, arg0);
                } else {
                    CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSdkDisplayName_Handle, arg0);
                }
                NSString.ReleaseNative (arg0);
            }
        }

        public virtual string SDKRootPath {
            [Export ("sdkRootPath")]
            get {
                if (IsDirectBinding) {
                    return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSdkRootPathHandle));
                } else {
                    return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSdkRootPathHandle));
                }
            }
            [Export ("setSdkRootPath:")]
            set {
                if (value == null)
                    throw new ArgumentNullException ("value");
                var arg0 = NSString.CreateNative (value);
                if (IsDirectBinding) {
                    CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSdkRootPath_Handle, arg0);
                } else {
                    CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSdkRootPath_Handle, arg0);
                }
                NSString.ReleaseNative (arg0);
            }
        }

        public virtual string SDKVersion {
            [Export ("sdkVersion")]
            get {
                if (IsDirectBinding) {
                    return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSdkVersionHandle));
                } else {
                    return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSdkVersionHandle));
                }
            }
            [Export ("setSdkVersion:")]
            set {
                if (value == null)
                    throw new ArgumentNullException ("value");
                var arg0 = NSString.CreateNative (value);
                if (IsDirectBinding) {
                    CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSdkVersion_Handle, arg0);
                } else {
                    CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSdkVersion_Handle, arg0);
                }
                NSString.ReleaseNative (arg0);
            }
        }
    }

    /// <summary>
    /// Bound the same way as DTiPhoneSimulatorSystemRoot: the native class is named in Register and
    /// resolved once into class_ptr.
    /// </summary>
    [Register ("DVTDeveloperPaths", true)]
    public class DVTDeveloperPaths : NSObject {
        public override IntPtr ClassHandle { get { return class_ptr; } }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [Export ("init")]
        public DVTDeveloperPaths () : base (NSObjectFlag.Empty)
        {
            // Same rule as the simulator root wrapper: the assembly check picks either a direct
            // send or a superclass send for init and for every later instance call.
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
            if (IsDirectBinding) {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle,Selector.GetHandle ("init")), "init");
            } else {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle,Selector.GetHandle ("init")), "init");
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected DVTDeveloperPaths (NSObjectFlag t) : base (t)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected internal DVTDeveloperPaths (IntPtr handle) : base (handle)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        static readonly IntPtr selCorePlugInSearchPathForPlatform_Handle = Selector.GetHandle (selCorePlugInSearchPathForPlatform_);
        const string selCorePlugInSearchPathForPlatform_ = "corePlugInSearchPathForPlatform:";
        static readonly IntPtr selDefaultPathsHandle = Selector.GetHandle (selDefaultPaths);
        const string selDefaultPaths = "defaultPaths";
        static readonly IntPtr selInitializeApplicationDirectoryName_Handle = Selector.GetHandle (selInitializeApplicationDirectoryName_);
        const string selInitializeApplicationDirectoryName_ = "initializeApplicationDirectoryName:";
        static readonly IntPtr selSetDefaultDeveloperPathsClass_Handle = Selector.GetHandle (selSetDefaultDeveloperPathsClass_);
        const string selSetDefaultDeveloperPathsClass_ = "setDefaultDeveloperPathsClass:";
        static readonly IntPtr class_ptr = Class.GetHandle ("DVTDeveloperPaths");

        [Export ("corePlugInSearchPathForPlatform:")]
        public virtual DVTSearchPath CorePlugInSearchPathForPlatform (DVTPlatform platform)
        {
            if (IsDirectBinding) {
                // platform.Handle is passed as is, so no temporary native object is created and
                // nothing needs to be released afterwards.
                return Runtime.GetNSObject<DVTSearchPath> (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr (this.Handle, selCorePlugInSearchPathForPlatform_Handle, platform == null ? IntPtr.Zero : platform.Handle));
            } else {
                return Runtime.GetNSObject<DVTSearchPath> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper_IntPtr (this.SuperHandle, selCorePlugInSearchPathForPlatform_Handle, platform == null ? IntPtr.Zero : platform.Handle));
            }
        }

        [Export ("initializeApplicationDirectoryName:")]
        public static void InitializeApplicationDirectoryName (string name)
        {
            if (name == null)
                throw new ArgumentNullException ("name");
            var arg0 = NSString.CreateNative (name);
            CoreSimulator.Messaging.void_objc_msgSend_IntPtr (class_ptr, selInitializeApplicationDirectoryName_Handle, arg0);
            // The temporary string is released only after the message returns, because the native
            // side reads it during the send.
            NSString.ReleaseNative (arg0);
        }

        [Export ("setDefaultDeveloperPathsClass:")]
        public static void SetDefaultDeveloperPathsClass (IntPtr klass)
        {
            // klass is passed through unchecked as a raw native class handle, for example another
            // wrapper's ClassHandle. IntPtr.Zero goes out as nil.
            CoreSimulator.Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetDefaultDeveloperPathsClass_Handle, klass);
        }

        public static DVTDeveloperPaths DefaultPaths {
            [Export ("defaultPaths")]
            get {
                // Wraps the class-level default instance. It is reached as a static property, so
                // no wrapper needs to be constructed first.
                var ret = Runtime.GetNSObject<DVTDeveloperPaths> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selDefaultPathsHandle));
                return ret;
            }
        }
    }

    /// <summary>
    /// A wrapper with no instance members: its one static method messages the class handle.
    /// </summary>
    [Register ("DVTDeviceSupportFiles", true)]
    public class DVTDeviceSupportFiles : NSObject {
        public override IntPtr ClassHandle { get { return class_ptr; } }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [Export ("init")]
        public DVTDeviceSupportFiles () : base (NSObjectFlag.Empty)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
            if (IsDirectBinding) {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle,Selector.GetHandle ("init")), "init");
            } else {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle,Selector.GetHandle ("init")), "init");
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected DVTDeviceSupportFiles (NSObjectFlag t) : base (t)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected internal DVTDeviceSupportFiles (IntPtr handle) : base (handle)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        static readonly IntPtr selIdealDeveloperDiskImageForVersion_AndBuild_AllowFallback_Handle = Selector.GetHandle (selIdealDeveloperDiskImageForVersion_AndBuild_AllowFallback_);
        const string selIdealDeveloperDiskImageForVersion_AndBuild_AllowFallback_ = "idealDeveloperDiskImageForVersion:andBuild:allowFallback:";
        static readonly IntPtr class_ptr = Class.GetHandle ("DVTDeviceSupportFiles");

        [Export ("idealDeveloperDiskImageForVersion:andBuild:allowFallback:")]
        public static NSUrl GetIdealDeveloperDiskImage (string version, string build, bool allowFallback)
        {
            if (version == null)
                throw new ArgumentNullException ("version");
            if (build == null)
                throw new ArgumentNullException ("build");
            // Both native strings are created only after both null checks pass, so a null build
            // cannot leave an unreleased version string behind.
            var arg0 = NSString.CreateNative (version);
            var arg1 = NSString.CreateNative (build);
            // The result is wrapped before either argument string is released, so the release
            // order does not affect the returned NSUrl.
            var ret = Runtime.GetNSObject<NSUrl> (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_bool (class_ptr, selIdealDeveloperDiskImageForVersion_AndBuild_AllowFallback_Handle, arg0, arg1, allowFallback));
            NSString.ReleaseNative (arg0);
            NSString.ReleaseNative (arg1);
            return ret;
        }
    }

    /// <summary>
    /// Turns a file URL into the tooling's own path object and reads the path text back from it.
    /// </summary>
    [Register ("DVTFilePath", true)]
    public class DVTFilePath : NSObject {
        public override IntPtr ClassHandle { get { return class_ptr; } }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [Export ("init")]
        public DVTFilePath () : base (NSObjectFlag.Empty)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
            if (IsDirectBinding) {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle,Selector.GetHandle ("init")), "init");
            } else {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle,Selector.GetHandle ("init")), "init");
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected DVTFilePath (NSObjectFlag t) : base (t)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected internal DVTFilePath (IntPtr handle) : base (handle)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        static readonly IntPtr selFilePathForFileURL_Handle = Selector.GetHandle (selFilePathForFileURL_);
        const string selFilePathForFileURL_ = "filePathForFileURL:";
        static readonly IntPtr selPathStringHandle = Selector.GetHandle (selPathString);
        const string selPathString = "pathString";
        static readonly IntPtr class_ptr = Class.GetHandle ("DVTFilePath");

        [Export ("filePathForFileURL:")]
        public static DVTFilePath Create (NSUrl url)
        {
            if (url == null)
                throw new ArgumentNullException ("url");
            return Runtime.GetNSObject<DVTFilePath> (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr (class_ptr, selFilePathForFileURL_Handle, url.Handle));
        }

        /// <summary>
        /// Read-only: the binding has only the getter, so the path text of a DVTFilePath cannot be
        /// changed through this wrapper.
        /// </summary>
        public virtual string PathString {
            [Export ("pathString")]
            get {
                if (IsDirectBinding) {
                    return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selPathStringHandle));
                } else {
                    return NSString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selPathStringHandle));
                }
            }
        }
    }

    /// <summary>
    /// Exposes only the result of a native future object; the native class produces whatever the
    /// result is.
    /// </summary>
    [Register ("DVTFuture", true)]
    public class DVTFuture : NSObject {
        public override IntPtr ClassHandle { get { return class_ptr; } }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [Export ("init")]
        public DVTFuture () : base (NSObjectFlag.Empty)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
            if (IsDirectBinding) {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle,Selector.GetHandle ("init")), "init");
            } else {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle,Selector.GetHandle ("init")), "init");
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected DVTFuture (NSObjectFlag t) : base (t)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected internal DVTFuture (IntPtr handle) : base (handle)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        static readonly IntPtr selResultHandle = Selector.GetHandle (selResult);
        const string selResult = "result";
        static readonly IntPtr class_ptr = Class.GetHandle ("DVTFuture");

        /// <summary>
        /// The result is untyped. GetNSObject picks the managed wrapper type from the native
        /// object's class, so a caller casts it to the type it expects.
        /// </summary>
        public virtual NSObject Result {
            [Export ("result")]
            get {
                NSObject ret;
                if (IsDirectBinding) {
                    // A direct send is used for types in the binding assembly, and the superclass
                    // send for managed subclasses from elsewhere.
                    ret = Runtime.GetNSObject (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selResultHandle));
                } else {
                    ret = Runtime.GetNSObject (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selResultHandle));
                }
                return ret;
            }
        }
    }

    /// <summary>
    /// Platform loading and listing are all static, so callers normally use this class without
    /// creating an instance.
    /// </summary>
    [Register ("DVTPlatform", true)]
    public class DVTPlatform : NSObject {
        public override IntPtr ClassHandle { get { return class_ptr; } }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [Export ("init")]
        public DVTPlatform () : base (NSObjectFlag.Empty)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
            if (IsDirectBinding) {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle,Selector.GetHandle ("init")), "init");
            } else {
                InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle,Selector.GetHandle ("init")), "init");
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected DVTPlatform (NSObjectFlag t) : base (t)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected internal DVTPlatform (IntPtr handle) : base (handle)
        {
            IsDirectBinding = GetType().Assembly == CoreSimulator.Messaging.this_assembly;
        }

        static readonly IntPtr selAllPlatformsHandle = Selector.GetHandle (selAllPlatforms);
        const string selAllPlatforms = "allPlatforms";
        static readonly IntPtr selInitializeHandle = Selector.GetHandle (selInitialize);
        const string selInitialize = "initialize";
        static readonly IntPtr selLoadAllPlatformsReturningError_Handle = Selector.GetHandle (selLoadAllPlatformsReturningError_);
        const string selLoadAllPlatformsReturningError_ = "loadAllPlatformsReturningError:";
        static readonly IntPtr class_ptr = Class.GetHandle ("DVTPlatform");

        [Export ("initialize")]
        public static void Initialize ()
        {
            CoreSimulator.Messaging.void_objc_msgSend (class_ptr, selInitializeHandle);
        }

        [Export ("loadAllPlatformsReturningError:")]
        public static bool LoadAllPlatforms (out IntPtr error)
        {
            return CoreSimulator.Messaging.bool_objc_msgSend_out_IntPtr (class_ptr, selLoadAllPlatformsReturningError_Handle, out error);
        }

        public static DVTPlatform[] AllPlatforms {
            [Export ("allPlatforms")]
            get {
                // Uses the same array conversion as KnownRoots, giving one DVTPlatform wrapper for
                // each native element, in the array's order.
                DVTPlatform[] ret = NSArray.ArrayFromHandle<DVTPlatform> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selAllPlatformsHandle));
                return ret;
            }
        }
    }
}
