/*
 * Runs or attaches to a Process and exposes its output as an Rx stream of lines, and can also
 * check whether a process is alive or find its parent. RunAsync sets up and starts the process,
 * then returns the observable built by GetProcessObservable. ObserveAsync builds the same
 * observable for a process that was started elsewhere. Each subscription merges three sources:
 * stdout lines, the whole stderr text tagged with "#stderr:", and a "#process exited#" marker. One
 * handler turns these into OnNext, OnError or OnCompleted calls. Disposing the subscription also
 * disposes the Process object.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Properties;

namespace System.Diagnostics
{
	/// <summary>
	/// Extensions to the <see cref="System.Diagnostics.Process" /> type.
	/// </summary>
	public static class Extensions
	{
		#region Public methods

		/// <summary>
		/// Gets a value indicating whether <see cref="Process"/> is running or not.
		/// </summary>
		/// <returns><c>true</c> if is running.</returns>
		/// <param name="process">Process.</param>
		public static bool IsRunning(this Process process)
		{
			// A Process that was never started throws on Id, and an exited one makes
			// GetProcessById throw, so both cases end in the catch and return false. This is what
			// lets RunAsync accept a fresh Process.
			try
			{
				Process.GetProcessById(process.Id);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Retrieves the parent process of the specified process.
		/// </summary>
		/// <param name="process">The process whose parent should be retrieved.</param>
		/// <returns>The specified process's parent process.</returns>
		public static Process GetParentProcess(this Process process)
		{
			// Reading Handle requires a started process that this instance has access to.
			return GetParentProcess(process.Handle);
		}

		/// <summary>
		/// Retrieves the parent process of the process with the specified process identifier.
		/// </summary>
		/// <param name="processId">
		/// The identifier of the process whose parent should be retrieved.
		/// </param>
		/// <returns>The specified process's parent process.</returns>
		public static Process GetParentProcess(int processId)
		{
			using (Process process = Process.GetProcessById(processId))
			{
				return GetParentProcess(process);
			}
		}

		/// <summary>
		/// Starts the process and immediately returns an <see cref="IObservable{string}" /> to monitor
		/// the process's standard and standard errors. Use with <see cref="ProcessStartInfo.RedirectStandardError"/>
		/// or <see cref="ProcessStartInfo.RedirectStandardOutput"/> for output monitoring.
		/// </summary>
		/// <returns>The async.</returns>
		/// <param name="process">Process.</param>
		/// <param name="startInfo">Start info.</param>
		/// <param name="failureCondition">Failure condition.</param>
		public static IObservable<string> RunAsync(this Process process, ProcessStartInfo startInfo, Func<string, bool> failureCondition = null)
		{
			return RunAsync(process, startInfo, CancellationToken.None, failureCondition);
		}

		/// <summary>
		/// Factory a process observable using the specified cancellation token and failure condition.
		/// </summary>
		/// <param name="process">Process.</param>
		/// <param name="startInfo">Start info.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		/// <param name="failureCondition">Failure condition.</param>
		public static IObservable<string> RunAsync(this Process process,
			ProcessStartInfo startInfo,
			CancellationToken cancellationToken,
			Func<string, bool> failureCondition = null)
		{
			// The same Process object can only be reused for a new run once IsRunning reports
			// false.
			if (IsRunning(process))
			{
				throw new Exception(Resources.ProcessExtensions_AlreadyRunning);
			}

			// Output can't be redirected when the shell launches the process, so both redirects
			// are turned off rather than letting Start fail.
			if (startInfo.UseShellExecute)
			{
				startInfo.RedirectStandardOutput = false;
				startInfo.RedirectStandardError = false;
			}

			process.StartInfo = startInfo;

			// The kill callback is registered before Start. If the token is already cancelled,
			// Register runs it at once; Kill on an unstarted process then throws
			// InvalidOperationException, which is swallowed, and ThrowIfCancellationRequested
			// raises the cancellation.
			var killRegistration = cancellationToken.Register(() =>
			{
				try
				{
					process.Kill();
				}
				catch (InvalidOperationException)
				{
				}
			});

			cancellationToken.ThrowIfCancellationRequested();

			// The observable is lazy: no stream is read until someone subscribes, which is
			// normally after Start below. The registration is passed in so that disposing the
			// subscription also ends the kill hook.
			var observable = GetProcessObservable(process, killRegistration, failureCondition);

			process.Start();

			// This second check catches a cancellation that arrived while the process was
			// starting; by then the registered callback has already tried to kill it.
			cancellationToken.ThrowIfCancellationRequested();

			return observable;
		}

		/// <summary>
		/// Observes the process standard, error and exit.
		/// </summary>
		/// <returns>The process.</returns>
		/// <param name="process">Process.</param>
		public static IObservable<string> ObserveAsync(this Process process)
		{
			return GetProcessObservable(process);
		}
		#endregion

		#region Private methods
		private static IObservable<string> GetProcessObservable(Process process, Func<string, bool> failureCondition = null)
		{
			return GetProcessObservable(process, default(CancellationTokenRegistration), failureCondition);
		}

		private static IObservable<string> GetProcessObservable(Process process, CancellationTokenRegistration cancellationRegistration, Func<string, bool> failureCondition = null)
		{
			return Observable.Create<string>(observer =>
			{
				var disposables = new List<IDisposable>();
				var observableDispose = ObserveProcess(process, observer, failureCondition);

				disposables.Add(observableDispose);

				//For processes that run in background, a cancellation registration
				//will cancel/kill the process upon task cancellation
				if (cancellationRegistration != default(CancellationTokenRegistration))
				{
					disposables.Add(cancellationRegistration);
				}

				disposables.Add(process);

				return new CompositeDisposable(disposables);
			});
		}

		private static IDisposable ObserveProcess(Process process, IObserver<string> observer, Func<string, bool> failureCondition = null)
		{
			// Messages are handled on a new thread. The exit marker is delayed by a second, so
			// lines that arrive during that second still reach the observer before it completes.
			return Observable.Merge(ObserveStdout(process),
					ObserveStderr(process),
					ObserveProcess(process).Delay(TimeSpan.FromMilliseconds(1000)))
				.ObserveOn(Reactive.Concurrency.NewThreadScheduler.Default)
				.Subscribe(message =>
				{
					if (string.IsNullOrWhiteSpace(message))
					{
						return;
					}

					// The text after the first colon is taken, so colons inside the stderr text
					// are kept: "#stderr:error: x" gives "error: x".
					if (message.StartsWith("#stderr:"))
					{
						var stderr = message.Substring(message.IndexOf(":") + 1);

						// With no failure condition, any non-blank stderr fails the stream.
						// Otherwise only text the predicate accepts fails it, and the rest is
						// passed on as an ordinary line.
						if (failureCondition == null || failureCondition(stderr))
						{
							observer.OnError(new Exception(stderr));
						}
						else
						{
							observer.OnNext(stderr);
						}
					}
					else if (message == "#process exited#")
					{
						observer.OnCompleted();
					}
					else
					{
						observer.OnNext(message);
					}
				}, ex =>
				{
					observer.OnError(ex);
				});
		}

		private static IObservable<string> ObserveStdout(Process process)
		{
			// A Subject that nobody feeds stands in when output isn't redirected, so the merge
			// still has a source that never emits. TakeWhile ends the stream once the reader
			// reaches the end of the output, so lines buffered before exit are still forwarded.
			return process.StartInfo.UseShellExecute ||
				!process.StartInfo.RedirectStandardOutput ?
				new Reactive.Subjects.Subject<string>() :
				Observable
					.Repeat(Observable.FromAsync(() => process.StandardOutput.ReadLineAsync()))
					.TakeWhile(line => line != null);
		}

		private static IObservable<string> ObserveStderr(Process process)
		{
			// Stderr is read once to the end and becomes at most one message, and only if it has
			// non-blank content.
			return process.StartInfo.UseShellExecute ||
				!process.StartInfo.RedirectStandardError ?
				new Reactive.Subjects.Subject<string>() :
				Observable
					.FromAsync(() => process.StandardError.ReadToEndAsync())
					.Where(stderr => !string.IsNullOrWhiteSpace(stderr))
					.Select(stderr => string.Format("#stderr:{0}", stderr));
		}

		private static IObservable<string> ObserveProcess(Process process)
		{
			// WaitForExit blocks, so it runs on a pool thread and completes with the single exit
			// marker.
			return Observable
				.FromAsync(() => Task.Run(() => process.WaitForExit()))
				.Select(_ => "#process exited#");
		}

		private static Process GetParentProcess(IntPtr handle)
		{
			var pbi = new ParentProcessInfo();
			int returnLength;
			// Information class 0 fills the parent-info structure. A nonzero status means the
			// query failed, and null is returned.
			int status = ParentProcessInfo.NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength);

			if (status != 0)
			{
				return null;
			}

			try
			{
				// If the parent id no longer names a running process, GetProcessById throws
				// ArgumentException and the method returns null.
				return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
			}
			catch (ArgumentException)
			{
				return null;
			}
		}
		#endregion
	}
}
