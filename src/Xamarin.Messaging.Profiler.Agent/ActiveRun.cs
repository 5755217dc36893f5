/*
 * Holds the mutable state for one profiling run: its iOS runner, its snapshot port, and whether
 * Windows asked it to stop.
 */
using JalteDor.Core.Platforms.iOS;

namespace Xamarin.Messaging.Profiler.Agent
{
	public class ActiveRun
	{
		public MTouchRunner CurrentRunner { get; set; }

		public int SnapShotPort { get; set; }

		public bool StoppedFromWindows { get; set; }
	}
}
