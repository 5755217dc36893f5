namespace Xamarin.Messaging.Client
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    ///     Single thread scheduler for task execution.
    /// </summary>
    public sealed class SingleThreadTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly Thread thread;

        private BlockingCollection<Task> tasks;
        private bool disposed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="SingleThreadTaskScheduler"/> class.
        /// </summary>
        public SingleThreadTaskScheduler()
        {
            this.tasks = new BlockingCollection<Task>();

            this.thread = new Thread(() =>
                {
                    foreach (Task t in this.tasks.GetConsumingEnumerable())
                    {
                        this.TryExecuteTask(t);
                    }
                });
            this.thread.IsBackground = true;
            this.thread.SetApartmentState(ApartmentState.STA);
            this.thread.Start();
        }

        /// <summary>
        ///     Gets the maximum concurrency level supported by the scheduler.
        /// </summary>
        public override Int32 MaximumConcurrencyLevel
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        ///     Queues a <see cref="Task"/> to be scheduled.
        /// </summary>
        /// <param name="task">The <see cref="Task"/> to be queued.</param>
        protected override void QueueTask(Task task)
        {
            this.tasks.Add(task);
        }

        /// <summary>
        ///     For debugger support only.
        /// </summary>
        /// <returns>The enumeration of scheduled tasks.</returns>
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return this.tasks.ToArray();
        }

        /// <summary>
        ///     Determines whether the provided <see cref="Task"/> can be executed synchronously
        ///     in this call, and it if it can, executes it.
        /// </summary>
        /// <param name="task">The Task to be executed.</param>
        /// <param name="taskWasPreviouslyQueued">A Boolean denoting whether or not task has previously been queued.</param>
        /// <returns>A Boolean value indicating whether the task was executed inline.</returns>
        protected override Boolean TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Try to run the task inline if possible
            return Thread.CurrentThread == this.thread && this.TryExecuteTask(task);
        }

        /// <summary>
        ///    Releases all resource used by this <see cref="SingleThreadTaskScheduler" />
        ///     class instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Releases all resources used by this <see cref="SingleThreadTaskScheduler" />.
        /// </summary>
        /// <param name="disposing">A value indicating whether or not the class is disposing.</param>
        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                if (this.tasks != null)
                {
                    this.tasks.CompleteAdding();
                    this.thread.Join();
                    this.tasks = null;
                }

                this.disposed = true;
            }
        }
    }
}
