/*
 * Installs, upgrades and looks up apps on a connected device through native MobileDevice calls.
 * IPhoneInstallationProxyService opens the installation proxy service once in its constructor and
 * keeps the returned handle, which both the install and the upgrade calls pass back in; lookups go
 * through the device's AMDevice instead. A non-zero native result becomes a FailedInstallException
 * that carries the code and a call name. IPhoneAppInstaller turns a file path into the CFUrl these
 * calls take.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using Foundation;
using ObjCRuntime;
using CoreFoundation;

namespace Xamarin.MacDev {
	class FailedInstallException : MobileDeviceException {
		public FailedInstallException (uint result, string method) : base (result, method) { }
	}

	class IPhoneInstallationProxyService {
		readonly IPhoneDevice device;
		/// <summary>
		/// Handle of the started installation proxy service, set once by the constructor and reused
		/// by every install and upgrade on this instance.
		/// </summary>
		nint fd;

		[DllImport ("/usr/lib/libSystem.dylib")]
		static extern int close (int fd);

		[DllImport ("/usr/lib/libSystem.dylib")]
		static extern int dup (int fd);

		[DllImport ("/usr/lib/libSystem.dylib")]
		static extern int dup2 (int fd, int fd2);

		public IPhoneInstallationProxyService (IPhoneDevice device)
		{
			fd = device.SecureStartService ("com.apple.mobile.installation_proxy");
			this.device = device;
		}

		public void SafeUpgradeApplication (CFUrl appUrl, ProgressCallback callback)
		{

			// Both install paths send the same options dictionary, PackageType set to Developer;
			// the using blocks release the managed wrappers only after the native call has
			// returned.
			using (var key = new NSString ("PackageType"))
			using (var value = new NSString ("Developer"))
			using (var options = NSDictionary.FromObjectAndKey (value, key)) {
				uint result =
					MobileDevice.AMDeviceSecureUpgradeApplication (fd, device.AMDevice,
					                                               appUrl.Handle,
					                                               options.Handle,
					                                               callback,
					                                               IntPtr.Zero);

				// Any non-zero result is treated as failure, and the method name given to the
				// exception is the string shown here.
				if (result != 0)
					throw new FailedInstallException (result, "AMDeviceSecureTransferPath");
			}
		}

		public void InstallApplication (CFUrl appUrl, ProgressCallback callback)
		{
			using (var key = new NSString ("PackageType"))
			using (var value = new NSString ("Developer"))
			using (var options = NSDictionary.FromObjectAndKey (value, key)) {
				uint result =
					MobileDevice.AMDeviceSecureInstallApplication (fd, device.AMDevice,
					                                               appUrl.Handle,
					                                               options.Handle,
					                                               callback,
					                                               IntPtr.Zero);

				if (result != 0)
					throw new FailedInstallException (result, "AMDeviceInstallApplication");
			}
		}

		/// <summary>
		/// Fetches the dictionary of all installed apps keyed by bundle id, then reads one key from
		/// that app's entry. When the bundle id is absent, dict is null and the ?. indexer yields
		/// null instead of throwing.
		/// </summary>
		string LookupApplicationProperty (string bundleId, string property)
		{
			nint dictRef;

			uint result =
				MobileDevice.AMDeviceLookupApplications (device.AMDevice,
				                                         IntPtr.Zero,
				                                         out dictRef);
			if (result != 0)
				throw new FailedInstallException (result, "AMDeviceLookupApplications");

			// A using statement accepts a null resource, so a missing app entry does not fail on
			// dispose.
			using (var apps = Runtime.GetNSObject<NSDictionary> (dictRef))
			using (var dict = apps [bundleId] as NSDictionary)
			return (NSString) dict?[property];
		}

		public string LookupApplicationExecutable (string bundleId)
		{
			return LookupApplicationProperty (bundleId, "CFBundleExecutable");
		}

		public string LookupApplication (string bundleId) {
            return LookupApplicationProperty(bundleId, "Path");
		}
	}

	public static class IPhoneAppInstaller {
		static bool connected_once;

		public static CFUrl UrlFromString (string path)
		{
			string url = "file://localhost" + Uri.EscapeDataString (Path.GetFullPath (path)).Replace ("%2F", "/") + "/";
			return CFUrl.FromUrlString (url, null);
		}

		delegate void Executor (IPhoneDevice d);

		internal enum UploadModes {
			Old,
			Fast,
			Delta,
			Bundle,
			Bundle2
		}
	}
}
