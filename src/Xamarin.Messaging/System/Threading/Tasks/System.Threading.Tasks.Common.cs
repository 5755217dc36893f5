/*
 * Timeout races a task against Task.Delay. If the delay wins, TimeoutException is thrown.
 * Otherwise the task is awaited so that its result or its own exception passes through.
 */
using System;

namespace System.Threading.Tasks
{
    public static class TaskExtensions
    {
        public static async Task Timeout(this Task task, int timeoutMilliseconds)
        {
            // WhenAny never throws, so the task's failures only surface through the later await.
            await Task.WhenAny(task, Task.Delay(timeoutMilliseconds)).ConfigureAwait(false);
            // A timeout doesn't cancel the task, which keeps running in the background, e.g. a 100
            // ms task with a 50 ms limit throws here while the task still finishes later.
            if (!task.IsCompleted) throw new TimeoutException();
            await task;
        }

        public static async Task<T> Timeout<T>(this Task<T> task, int timeoutMilliseconds)
        {
            await Task.WhenAny(task, Task.Delay(timeoutMilliseconds)).ConfigureAwait(false);
            if (!task.IsCompleted) throw new TimeoutException();
            // Awaiting a task that has already completed returns its value at once or rethrows its
            // exception.
            var result = await task;
            return result;
        }
    }
}
