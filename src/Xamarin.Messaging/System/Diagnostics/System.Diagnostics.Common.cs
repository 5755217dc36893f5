/*
 * Runs or attaches to an external process and exposes its output as an IObservable<string>.
 * RunAsync checks that the process isn't already running, ties cancellation to killing the
 * process, builds a cold observable and then starts the process. Each subscription merges three
 * sources: stdout lines, the whole stderr text tagged with a prefix, and an exit marker. These are
 * turned into OnNext, OnError or OnCompleted on a new thread. Disposing the subscription disposes
 * the merged subscription, the cancellation registration and the Process object. The
 * parent-process helpers query the OS for the parent id through NtQueryInformationProcess.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Messaging.Properties;

namespace System.Diagnostics
{
	public static class Extensions
	{
		/// <summary>
		/// Any failure to look the id up counts as not running, including reading Id from a process
		/// that was never started, which throws.
		/// </summary>
		public static bool IsRunning(this Process process)
		{
			try {
				Process.GetProcessById(process.Id);
				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Gets the parent process of a given one.
		/// </summary>
		/// <returns>The parent process.</returns>
		/// <param name="process"></param>
		public static Process GetParentProcess(this Process process)
		{
			// Needs a started process whose handle can be opened, because the lookup goes through
			// Handle.
			return GetParentProcess(process.Handle);
		}

		/// <summary>
		/// Gets the parent process of a process with a given ID.
		/// </summary>
		/// <returns>The parent process.</returns>
		/// <param name="processId"></param>
		public static Process GetParentProcess(int processId)
		{
			// Resolves the id to a Process and then delegates to the handle-based lookup.
			using (var process = Process.GetProcessById(processId))
			{
				return process.GetParentProcess();
			}
		}

		public static IObservable<string> RunAsync(this Process process, ProcessStartInfo startInfo, Func<string, bool> failureCondition = null)
		{
			return process.RunAsync(startInfo, CancellationToken.None, failureCondition);
		}

		public static IObservable<string> RunAsync(this Process process, ProcessStartInfo startInfo, CancellationToken cancellationToken, Func<string, bool> failureCondition = null)
		{
			if (process.IsRunning())
			{
				throw new Exception(Xamarin.Messaging.Properties.Resources.ProcessExtensions_AlreadyRunning);
			}

			if (startInfo.UseShellExecute)
			{
				// Shell execution can't redirect streams, so both flags are turned off, and the
				// stream observers then emit nothing.
				startInfo.RedirectStandardOutput = false;
				startInfo.RedirectStandardError = false;
			}

			process.StartInfo = startInfo;

			// Cancellation kills the process. The InvalidOperationException that Kill throws when
			// no process is running (not started or already exited) is ignored.
			CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(() => {
				try
				{
					process.Kill();
				}
				catch (InvalidOperationException)
				{
				}
			});

			// When the token is already cancelled, Register has already run the kill callback
			// (which is ignored, since nothing started) and this throws before Start.
			cancellationToken.ThrowIfCancellationRequested();

			// The observable is built before Start but is cold: reading only begins when someone
			// subscribes.
			var processObservable = process.GetProcessObservable(cancellationRegistration, failureCondition);

			process.Start();

			// Cancellation during Start has already killed the process through the registration,
			// and this surfaces it as OperationCanceledException.
			cancellationToken.ThrowIfCancellationRequested();

			return processObservable;
		}

		public static IObservable<string> ObserveAsync(this Process process)
		{
			// Attaches to a process that is already set up, with no cancellation and no failure
			// condition, so any stderr text ends the stream with an error.
			return process.GetProcessObservable();
		}

		static IObservable<string> GetProcessObservable(this Process process, Func<string, bool> failureCondition = null)
		{
			// The default registration serves as a "none" marker that GetProcessObservable checks
			// for.
			return process.GetProcessObservable(default(CancellationTokenRegistration), failureCondition);
		}

		static IObservable<string> GetProcessObservable(this Process process, CancellationTokenRegistration cancellationRegistration, Func<string, bool> failureCondition = null)
		{
			// Each subscription builds its own merged pipeline and receives its own disposables.
			return Observable.Create<string>(observer => {
				var disposables = new List<IDisposable>();

				var processObserver = process.ObserveProcess(observer, failureCondition);

				disposables.Add(processObserver);

				// Only a real registration is disposed with the subscription; the default value is
				// skipped.
				if (cancellationRegistration != default(CancellationTokenRegistration))
				{
					// when canceling the process, cancellation registration must be Disposed
					disposables.Add(cancellationRegistration);
				}

				// The Process object itself is disposed when the subscription is disposed.
				disposables.Add(process);

				return new CompositeDisposable(disposables);
			});
		}

		static IDisposable ObserveProcess(this Process process, IObserver<string> observer, Func<string, bool> failureCondition = null)
		{
			// The three sources are merged and observed on a new thread, so the handler below runs
			// off the reading threads.
			return Observable
				.Merge(process.ObserveStdout(), process.ObserveStderr(), process.ObserveProcess().Delay(TimeSpan.FromSeconds(1)))
				.ObserveOn(NewThreadScheduler.Default)
				.Subscribe((message) =>
				{
					// Blank lines are dropped, including the null that ReadLineAsync returns at
					// end of stream.
					if (string.IsNullOrWhiteSpace(message))
					{
						return;
					}

					// The prefix marks text that came from ObserveStderr, not a normal stdout
					// line.
					if (message.StartsWith("#stderr:"))
					{
						// Cuts at the first colon, which belongs to the prefix, so colons inside
						// the error text are kept, e.g. "#stderr:fatal: x" becomes "fatal: x".
						var errorMessage = message.Substring(message.IndexOf(":") + 1);

						// Without a condition, any stderr text is a failure. Otherwise text the
						// condition rejects is passed on as an ordinary line.
						if (failureCondition == null || failureCondition(errorMessage))
						{
							observer.OnError(new Exception(errorMessage));
						}
						else
						{
							observer.OnNext(errorMessage);
						}
					}
					else if (message == "#process exited#")
					{
						// The exit marker is delayed at its source, so every other message reaches
						// this serialized handler first and completion comes last.
						observer.OnCompleted();
					}
					else
					{
						observer.OnNext(message);
					}
				},
				ex => {
					// Failures from the sources themselves, such as a failed read, end the stream
					// with that error.
					observer.OnError(ex);
				});
		}

		static IObservable<string> ObserveStdout(this Process process)
		{
			if (process.StartInfo.UseShellExecute ||  !process.StartInfo.RedirectStandardOutput)
			{
				// A bare Subject never emits or completes, so the merged stream then ends only
				// through the exit marker.
				return new Subject<string>();
			}

			// Repeat re-subscribes to FromAsync, reading one line per pass, and TakeWhile stops
			// the loop at end of stream, when ReadLineAsync returns null.
			return Observable
					.Repeat(Observable.FromAsync(() => process.StandardOutput.ReadLineAsync()))
					.TakeWhile(line => line != null);
		}

		static IObservable<string> ObserveStderr(this Process process)
		{
			if (process.StartInfo.UseShellExecute || !process.StartInfo.RedirectStandardError)
			{
				return new Subject<string>();
			}

			// Stderr is read to end of stream in one piece, so it arrives as a single message
			// after the stream closes; empty output produces nothing.
			return Observable
					.FromAsync(() => process.StandardError.ReadToEndAsync())
					.Where(stderr => !string.IsNullOrWhiteSpace(stderr))
					.Select(stderr => $"#stderr:{stderr}");
		}

		static IObservable<string> ObserveProcess(this Process process)
		{
			// WaitForExit blocks, so it runs on the thread pool, and its completion is mapped to
			// the exit marker.
			return Observable
					.FromAsync(() => Task.Run(() => process.WaitForExit()))
					.Select(_ => "#process exited#");
		}

		/// <summary>
		/// Gets the parent process of a process with a given handle.
		/// </summary>
		/// <returns>The parent process.</returns>
		/// <param name="handle">The requested process handle.</param>
		static Process GetParentProcess(IntPtr handle)
		{
			var pbi = new ParentProcessInfo();
			int returnLength;
			// The process information is filled into pbi, and information class 0 is passed as
			// written.
			int status = ParentProcessInfo.NtQueryInformationProcess (handle, 0, ref pbi,
				Marshal.SizeOf(pbi), out returnLength);

			// A non-zero status means the query failed, and the caller gets null.
			if (status != 0) {
				return null;
			}

			try {
				// The parent id is read from InheritedFromUniqueProcessId. A parent that has
				// already exited makes GetProcessById throw ArgumentException, which is turned
				// into null.
				return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
			}
			catch (ArgumentException) {
				return null;
			}
		}
	}
}
