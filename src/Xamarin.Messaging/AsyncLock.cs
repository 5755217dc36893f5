/*
 * AsyncLock is a mutual-exclusion lock that callers wait on with await rather than by blocking.
 * LockAsync waits on a one-slot semaphore and returns a single shared releaser, whose Dispose
 * frees the slot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging
{
    public class AsyncLock
    {
        readonly SemaphoreSlim semaphore;
        readonly Releaser releaser;

        public AsyncLock()
        {
            // An initial count of 1 and a maximum of 1 let only one holder in at a time.
            semaphore = new SemaphoreSlim(1, 1);
            // One releaser object is reused for every acquisition, so each acquisition must be
            // disposed exactly once.
            releaser = new Releaser(this);
        }

        public async Task<IDisposable> LockAsync()
        {
            await semaphore.WaitAsync();
            return releaser;
        }

        class Releaser : IDisposable
        {
            readonly AsyncLock lockObject;

            internal Releaser(AsyncLock lockObject)
            {
                this.lockObject = lockObject;
            }

            public void Dispose()
            {
                // Releasing more often than the lock was taken goes past the maximum count of 1,
                // and SemaphoreSlim then throws SemaphoreFullException.
                lockObject?.semaphore.Release();
            }
        }
    }
}
