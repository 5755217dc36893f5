/*
 * Handles a remote stop request by logging the run id and awaiting the RunManager's StopRun for
 * that message.
 */
using System;
using System.Threading.Tasks;
using JalteDor.Core.Framework;

namespace Xamarin.Messaging.Profiler.Agent
{
	public class StopProfilingMessageHandler : BaseProfilingMessageHandler<StopProfilingMessage>
	{
		public StopProfilingMessageHandler(RunManager manager) : base(manager) { }

		protected override async Task ExecuteAsync(StopProfilingMessage message)
		{
			try
			{
				LoggingService.LogInfo(this, "Got remote request to stop profiling: app {0} ", message.RunId);

				await runManager.StopRun(message).ConfigureAwait(false);
			}
			catch (AggregateException ae)
			{
				// An AggregateException is logged and not rethrown, so the handler completes
				// normally; other exception types propagate out of ExecuteAsync.
				LoggingService.LogError(this, "failure stopping app", ae);
			}
		}
	}
}
