/*
 * Turns a process's Exited event into a task that completes with the exit code, or is canceled if
 * the supplied token fires first.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace JalteDor.Core.Framework
{
    public static class ProcessExtensions
    {
        public static Task<int> WaitForExitAsync(this Process process, CancellationToken cancellationToken = default(CancellationToken))
        {
            var tcs = new TaskCompletionSource<int>();
            // Exited is only raised when this is enabled.
            process.EnableRaisingEvents = true;
            EventHandler handler = (sender, args) => tcs.TrySetResult(process.ExitCode);
            process.Exited += handler;
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            if(cancellationToken != default(CancellationToken))
            {
                registration = cancellationToken.Register(() => tcs.TrySetCanceled());
            }
            tcs.Task.ContinueWith(t => { process.Exited -= handler; registration.Dispose(); }, TaskScheduler.Default);

            return tcs.Task;
        }
    }
}
