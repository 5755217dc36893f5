/*
 * Carries the options for launching an app on a device or watch, and signals launch and exit to
 * listeners. LaunchedTask completes on the first OnLaunched call, and every call also raises
 * Launched.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.MacDev {
	public class IPhoneLaunchConfiguration {
		public LaunchMode LaunchMode;
		public string BundleIdentifier;
		public AppBundle AppBundle;
		public IMobileDevice Device;
		public IMobileDevice WatchDevice;
		public bool WaitForUnlock;
		public bool WaitForExit;
		public Dictionary<string, string> Environment;
		public bool LaunchForBackgroundFetch;
		public bool WaitForNativeDebugger;
		public List<string> Arguments;
		public string AssetsPath;
		public string StdoutPath;
		public string StderrPath;
		public string WatchNotificationFile;

		TaskCompletionSource<bool> launchedTask = new TaskCompletionSource<bool> ();
		public Task LaunchedTask {
			get { return launchedTask.Task; }
		}

		public event EventHandler<ApplicationLaunchedEventArgs> Launched;
		public event EventHandler Exited;

		public void OnLaunched (string bundleId, int pid)
		{
			OnLaunched (null, bundleId, pid);
		}

		public void OnLaunched (object sender, string bundleId, int pid)
		{
			// TrySetResult lets OnLaunched be called more than once without throwing; only the
			// first call completes the task.
			launchedTask.TrySetResult (true);
			if (Launched != null)
				Launched (sender, new ApplicationLaunchedEventArgs { BundleId = bundleId, Pid = pid });
		}

		/// <summary>
		/// Exiting raises Exited only; LaunchedTask is left as it is.
		/// </summary>
		public void OnExited (object sender = null)
		{
			if (Exited != null)
				Exited (sender, new EventArgs ());
		}

		public string AppPath {
			get {
				// AppBundle must be set before this is read.
				return AppBundle.BundlePath;
			}
		}
	}
}
