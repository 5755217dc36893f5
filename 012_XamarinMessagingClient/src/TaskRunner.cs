/*
 * Funnels work through a private TaskFactory bound to one SingleThreadTaskScheduler, so every Run
 * call on the same runner shares that scheduler. Get builds a new runner on each call, so runners
 * are not shared. After Dispose the scheduler is disposed if it supports it, and any further Run
 * throws ObjectDisposedException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public class TaskRunner : IDisposable
    {
        private TaskFactory taskFactory;
        private bool disposed;

        private TaskRunner()
        {
            // DenyChildAttach stops tasks started inside the work from attaching to it, so a
            // returned task completes when its own delegate does. No cancellation token is applied
            // to started tasks.
            taskFactory = new TaskFactory(CancellationToken.None, TaskCreationOptions.DenyChildAttach,
                                          TaskContinuationOptions.None, new SingleThreadTaskScheduler());
        }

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

            // StartNew with an async delegate yields Task<Task>; Unwrap returns a task that
            // completes only when the inner async work finishes, not merely when it has started.
            return taskFactory.StartNew(func).Unwrap();
        }

        public Task<T> Run<T>(Func<Task<T>> func)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("TaskRunner");
            }

            return taskFactory.StartNew(func).Unwrap();
        }

        public Task Run(Action action)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("TaskRunner");
            }

            return taskFactory.StartNew(action);
        }

        public Task<T> Run<T>(Func<T> func)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("TaskRunner");
            }

            return taskFactory.StartNew(func);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                (taskFactory.Scheduler as IDisposable)?.Dispose();
                taskFactory = null;

                disposed = true;
            }
        }
    }
}
