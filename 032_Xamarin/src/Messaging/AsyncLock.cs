/*
 * Provides mutual exclusion that can be awaited. A one-slot semaphore is taken by LockAsync and
 * released by disposing the returned object. Each holder must dispose it exactly once, because a
 * second release beyond the single slot throws SemaphoreFullException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Async lock.
	/// </summary>
	public class AsyncLock
	{
		readonly SemaphoreSlim semaphore;
		readonly Releaser releaser;

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.AsyncLock"/> class.
		/// </summary>
		public AsyncLock ()
		{
			semaphore = new SemaphoreSlim (1, 1);
			// One releaser is shared by every acquisition, so taking the lock allocates nothing.
			releaser = new Releaser (this);
		}

		/// <summary>
		/// Locks the async action.
		/// </summary>
		/// <returns>The async.</returns>
		public async Task<IDisposable> LockAsync ()
		{
			await semaphore.WaitAsync();
			return releaser;
		}

		class Releaser : IDisposable
		{
			readonly AsyncLock lockObject;

			internal Releaser (AsyncLock lockObject)
			{
				this.lockObject = lockObject;
			}

			public void Dispose ()
			{
				if (lockObject != null) {
					lockObject.semaphore.Release ();
				}
			}
		}
	}
}
