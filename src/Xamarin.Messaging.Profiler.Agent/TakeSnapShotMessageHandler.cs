/*
 * Handles a remote snapshot request by logging it and awaiting the RunManager's TakeSnapShot for
 * that message.
 */
using System;
using System.Threading.Tasks;
using JalteDor.Core.Framework;

namespace Xamarin.Messaging.Profiler.Agent
{
	public class TakeSnapShotMessageHandler : BaseProfilingMessageHandler<TakeSnapshotMessage>
	{
		public TakeSnapShotMessageHandler(RunManager manager) : base(manager) { }

		protected override async Task ExecuteAsync(TakeSnapshotMessage message)
		{
			try
			{
				LoggingService.LogInfo(this, "Got remote request to take a snapshot.");

				await runManager.TakeSnapShot(message).ConfigureAwait(false);
			}
			catch (AggregateException ae)
			{
				// An AggregateException is logged and not rethrown, so the handler completes
				// normally; other exception types propagate out of ExecuteAsync.
				LoggingService.LogError(this, "failure taking snapshot:", ae);
			}
		}
	}
}
