/*
 * Async result whose Cancel must reach an inner result that may be set before or after Cancel
 * runs. The lock ensures whichever call comes second cancels it.
 */
using System;

namespace Xamarin.MacDev {
	abstract class CancellableAsyncCommand : AggregateAsyncResult {
		IAsyncResult innerResult;
		bool cancelled;
		readonly object mutex = new object ();
		
		protected CancellableAsyncCommand (AsyncCallback callback, object state) : base (callback, state)
		{
		}
		
		public void SetInnerResult (IAsyncResult result)
		{
			lock (mutex) {
				if (!cancelled) {
					innerResult = result;
					return;
				}
			}
			
			// Reached only when Cancel already ran, so a late inner result is cancelled at once
			// instead of stored.
			CancelInnerResult (result);
		}
		
		public void Cancel ()
		{
			IAsyncResult result = null;
			
			lock (mutex) {
				if (cancelled)
					return;
				
				cancelled = true;
				result = innerResult;
				// Clearing the stored result under the lock, with the cancelled flag, keeps it
				// from being cancelled twice. The cancel itself runs outside the lock.
				innerResult = null;
			}
			
			if (result != null)
				CancelInnerResult (result);
		}
		
		protected abstract void CancelInnerResult (IAsyncResult innerResult);
	}
}
