/*
 * Adds a time limit to awaiting a task by racing it against Task.Delay. The limit ends only the
 * wait; the task itself is not cancelled and keeps running.
 */
using System.Threading;
using System.Threading.Tasks;

namespace System.Threading.Tasks
{
	/// <summary>
	/// Extensions to the <see cref="System.Threading.Tasks.Task" /> type.
	/// </summary>
	public static class TaskExtensions
	{
		/// <summary>
		/// Timeout operations for the specified task and milliseconds
		/// </summary>
		/// <param name="task">Task.</param>
		/// <param name="timeoutMilliseconds">Timeout milliseconds.</param>
		public static async Task Timeout(this Task task, int timeoutMilliseconds)
		{
			await Task.WhenAny(task, Task.Delay(timeoutMilliseconds))
				.ConfigureAwait(false);

			// If the delay finished first, the task is still pending and the caller gets a
			// TimeoutException. A timeout of 0 throws unless the task had already completed.
			if (!task.IsCompleted)
			{
				throw new TimeoutException();
			}

			// The task is complete at this point, so awaiting it only rethrows its exception or
			// returns its result.
			await task;
		}

		/// <summary>
		/// Timeout operations for the specified task and milliseconds
		/// </summary>
		/// <param name="task">Task.</param>
		/// <param name="timeoutMilliseconds">Timeout milliseconds.</param>
		/// <typeparam name="T">The 1st type parameter.</typeparam>
		public static async Task<T> Timeout<T>(this Task<T> task, int timeoutMilliseconds)
		{
			await Task.WhenAny(task, Task.Delay(timeoutMilliseconds))
				.ConfigureAwait(false);

			if (!task.IsCompleted)
			{
				throw new TimeoutException();
			}

			// Awaiting the completed task yields its value or rethrows its original exception
			// instead of an AggregateException.
			var result = await task;
			return result;
		}
	}
}
