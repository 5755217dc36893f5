/*
 * Queues delegates onto one TaskFactory whose scheduler is a SingleThreadTaskScheduler, and
 * returns a task for each piece of work. Instances come only from Get. Dispose releases the
 * scheduler when it is disposable, and any Run call after Dispose throws ObjectDisposedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// TaskRunner to process and run tasks in a sequential manner.
    /// </summary>
    public class TaskRunner: IDisposable
    {
        /// <summary>
        /// The task factory.
        /// </summary>
        private TaskFactory taskFactory;

        /// <summary>
        /// Flag to determine if the object has been disposed
        /// </summary>
        private bool disposed;

        TaskRunner()
        {
            // DenyChildAttach keeps tasks started inside the work from attaching as children, so a
            // returned task completes without waiting on them.
            this.taskFactory = new TaskFactory(CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskContinuationOptions.None, new SingleThreadTaskScheduler());
        }

        /// <summary>
        /// Creates and instance of <see cref="TaskRunner"/>
        /// </summary>
        /// <returns>The runner.</returns>
        public static TaskRunner Get()
        {
            return new TaskRunner();
        }

        public Task Run(Func<Task> func)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("TaskRunner");
            }

            // StartNew on an async delegate yields a task of a task. Unwrap returns a task that
            // finishes when the inner asynchronous work finishes, not when its first synchronous
            // part returns.
            return this.taskFactory.StartNew(func).Unwrap();
        }

        public Task<T> Run<T>(Func<Task<T>> func)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("TaskRunner");
            }

            return this.taskFactory.StartNew(func).Unwrap();
        }

        public Task Run(Action action)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("TaskRunner");
            }

            return this.taskFactory.StartNew(action);
        }

        public Task<T> Run<T>(Func<T> func)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("TaskRunner");
            }

            return this.taskFactory.StartNew(func);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Only the explicit Dispose path marks the runner disposed; Dispose(false) leaves it
            // usable.
            if (disposing)
            {
                (this.taskFactory.Scheduler as IDisposable)?.Dispose();
                this.taskFactory = null;
                this.disposed = true;
            }
        }
    }
}
