/*
 * Blocks the caller while pumping the main run loop in 0.5-second slices until an event is set or
 * a task finishes. For a faulted task, a single inner exception is rethrown on its own, and
 * several are rethrown as the AggregateException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Foundation;

namespace Xamarin.MacDev {

	public static class NSRunLoopExtensions {
		public static void RunUntilEvent (this NSRunLoop @this, ManualResetEvent evt, TimeSpan? interval = null)
		{
			if (!interval.HasValue)
				interval = TimeSpan.FromSeconds (0.5);
			// WaitOne(0) only polls the event, so the run loop keeps processing sources between
			// checks. The interval sets how long each slice lasts.
			while (!evt.WaitOne (0))
				NSRunLoop.Main.RunUntil (NSDate.Now.AddSeconds (interval.Value.TotalSeconds));
		}

		public static void RunUntilTaskCompletion (this NSRunLoop @this, Task task)
		{
			var interval = TimeSpan.FromSeconds (0.5);
			while (!task.IsCompleted)
				NSRunLoop.Main.RunUntil (NSDate.Now.AddSeconds (interval.TotalSeconds));
			if (task.IsFaulted) {
				if (task.Exception.InnerExceptions.Count == 1)
					throw task.Exception.InnerExceptions [0];
				throw task.Exception;
			}
		}
	}
}
