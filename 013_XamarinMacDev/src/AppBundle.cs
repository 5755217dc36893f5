/*
 * Loads an app bundle's Info.plist when constructed and answers questions about the bundle from
 * it: its identifier, its executable, its device families and its kind of watch app. It also finds
 * related bundles on disk: extensions under PlugIns, a watchOS 2 app under Watch, a watchOS 1 app
 * inside a WatchKit extension, and the containing app. Each related bundle is built on first
 * access and cached in a private field once found. A lookup that finds nothing is not cached, so
 * the next access scans the disk again.
 */
using System;
using System.IO;
using Xamarin.Utils;

namespace Xamarin.MacDev {
	public class AppBundle {
		public AppBundle (string path)
		{
			Plist = PDictionary.FromFile (Path.Combine (path, "Info.plist"));
			BundlePath = path;
		}

		public string BundlePath { get; private set; }
		public PDictionary Plist { get; private set; }
		public string BundleIdentifier { get { return Plist.GetCFBundleIdentifier (); } }
		public string ExecutablePath { get { return Path.Combine (BundlePath, Plist.GetCFBundleExecutable ()); } }

		public bool IsFamily (AppleDeviceFamily family)
		{
			return Plist.GetUIDeviceFamily ().HasFlag (family);
		}

		public bool IsWatchOSApp { get { return IsFamily (AppleDeviceFamily.Watch); } }
		/// <summary>
		/// The watchOS generation is told apart by the DTSDKName prefix: "iphone" means watchOS 1
		/// and "watch" means watchOS 2. Both checks read DTSDKName, so a watch bundle needs that
		/// key.
		/// </summary>
		public bool IsWatchOS1App { get { return IsWatchOSApp && Plist.GetString ("DTSDKName").Value.StartsWith ("iphone", StringComparison.Ordinal); } }
		public bool IsWatchOS2App { get { return IsWatchOSApp && Plist.GetString ("DTSDKName").Value.StartsWith ("watch", StringComparison.Ordinal); } }

		public bool IsIOSApp
		{
			get { return IsFamily (AppleDeviceFamily.Pad) || IsFamily (AppleDeviceFamily.Phone); }
		}

		public string WatchAppBundleIdentifier { get { return WatchOS2AppBundle?.BundleIdentifier; } }

		public string WatchExtensionBundleIdentifier {
			get {
				// For a watchOS 1 app the extension sits in the containing iOS app, so the lookup
				// goes through ContainerBundle. For watchOS 2 the extension is one of this
				// bundle's own PlugIns.
				if (!IsWatchOSApp)
					throw new HostingException (40, "The app bundle {0} is not a Watch app.", BundlePath);
				if (IsWatchOS1App)
					return ContainerBundle.WatchOSExtensionAppBundle.BundleIdentifier;
				return WatchOSExtensionAppBundle.BundleIdentifier;
			}
		}

		public AppBundle WatchOSAppBundle { get { return WatchOS2AppBundle ?? WatchOS1AppBundle; } }

		AppBundle watchos1_app_bundle;
		public AppBundle WatchOS1AppBundle {
			get {
				if (watchos1_app_bundle != null)
					return watchos1_app_bundle;

				// From a containing app or a watch app, the search goes through its WatchKit
				// extension, and that extension's result is cached here as well.
				if (!IsWatchKitExtension)
				{
					var extension = WatchOSExtensionAppBundle;
					if (extension != null)
						watchos1_app_bundle = extension.WatchOS1AppBundle;
					return watchos1_app_bundle;
				}

				// Inside a WatchKit extension, one *.app directory is expected. None gives null,
				// which is not cached, and more than one throws.
				var paths = Directory.GetDirectories (BundlePath, "*.app");
				if (paths.Length > 1)
					throw new HostingException (23, "Found more than on Watch app in {0}. Only one is supported.", BundlePath);
				if (paths.Length == 1)
					watchos1_app_bundle = new AppBundle (paths [0]);

				return watchos1_app_bundle;
			}
		}

		AppBundle watchos2_app_bundle;
		public AppBundle WatchOS2AppBundle {
			get {
				if (watchos2_app_bundle == null) {
					var watch = Path.Combine (BundlePath, "Watch");
					if (!Directory.Exists (watch))
						return null;

					var paths = Directory.GetDirectories (watch);
					// Only a single subdirectory of Watch is accepted. An empty Watch folder
					// returns null, and several throw.
					if (paths.Length != 1) {
						if (paths.Length > 1)
							throw new HostingException (23, "Found more than on Watch app in {0}. Only one is supported.", BundlePath);
						return null;
					}

					watchos2_app_bundle = new AppBundle (paths [0]);
				}
				return watchos2_app_bundle;
			}
		}

		AppBundle watchos_extension_bundle;
		public AppBundle WatchOSExtensionAppBundle {
			get {
				if (watchos_extension_bundle == null) {
					if (Extensions != null) {
						foreach (var ext in Extensions) {
							if (ext.IsWatchKitExtension) {
								watchos_extension_bundle = ext;
								break;
							}
						}
					}
				}
				return watchos_extension_bundle;
			}
		}

		AppBundle [] extensions;
		public AppBundle [] Extensions {
			get {
				// A missing PlugIns folder is cached as an empty array, so callers can enumerate
				// without a null check.
				if (extensions == null) {
					var plugins = Path.Combine (BundlePath, "PlugIns");
					if (Directory.Exists (plugins)) {
						var directories = Directory.GetDirectories (plugins, "*.appex");
						extensions = new AppBundle [directories.Length];
						for (int i = 0; i < extensions.Length; i++)
							extensions [i] = new AppBundle (directories [i]);
					} else {
						extensions = new AppBundle [0];
					}
				}
				return extensions;
			}
		}

		public bool IsWatchKitExtension {
			get {
				return Plist.GetString ("NSExtensionPointIdentifier")?.Value == "com.apple.watchkit";
			}
		}

		public bool IsExtension {
			get {
				return Plist.GetString ("NSExtension") != null;
			}
		}

		public AppBundle ContainerBundle {
			get {
				if (IsExtension)
					throw new NotImplementedException ();
				if (!IsWatchOSApp)
					return this;
				// A watchOS 1 app sits at Container.app/PlugIns/Ext.appex/Watch.app, three
				// directories below the container. A watchOS 2 app sits at
				// Container.app/Watch/Watch.app, two directories below.
				if (IsWatchOS1App)
					return new AppBundle (Path.GetDirectoryName (Path.GetDirectoryName (Path.GetDirectoryName (BundlePath))));
				return new AppBundle (Path.GetDirectoryName (Path.GetDirectoryName (BundlePath)));
			}
		}

		/// <summary>
		/// Only watchOS 2 apps are checked: each one must carry a WatchKit extension in its own
		/// PlugIns folder.
		/// </summary>
		public void Validate ()
		{
			if (IsWatchOS2App) {
				if (WatchOSExtensionAppBundle == null)
					throw new HostingException (28, "Could not find any Watch extensions in {0}.", BundlePath);
			}
		}
	}
}
