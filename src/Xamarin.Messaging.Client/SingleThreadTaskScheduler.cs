using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
	/// <summary>
	/// A task scheduler that provides a single STA thread for executing work.
	/// </summary>
	public sealed class SingleThreadTaskScheduler : TaskScheduler, IDisposable
	{
		private readonly Thread thread;
		private bool disposed;
		private BlockingCollection<Task> tasks;

		/// <summary>
		/// Constructs a new task scheduler that will have a newly created STA thread to allow tasks
		/// to run on an STA thread.
		/// </summary>
		public SingleThreadTaskScheduler()
		{
			tasks = new BlockingCollection<Task>();
			thread = new Thread(() =>
			{
				foreach (var t in tasks.GetConsumingEnumerable())
				{
					TryExecuteTask(t);
				}
			})
			{
				IsBackground = true
			};

			thread.TrySetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		/// <inheritdoc/>
		public override int MaximumConcurrencyLevel
		{
			get { return 1; }
		}

		/// <inheritdoc/>
		protected override void QueueTask(Task task)
		{
			tasks.Add(task);
		}

		/// <inheritdoc/>
		protected override IEnumerable<Task> GetScheduledTasks()
		{
			return tasks.ToArray();
		}

		/// <inheritdoc/>
		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			return (Thread.CurrentThread == thread) && TryExecuteTask(task);
		}

		/// <inheritdoc/>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
			{
				if (tasks != null)
				{
					tasks.CompleteAdding();
					thread.Join();
					tasks = null;
				}

				disposed = true;
			}
		}
	}
}
