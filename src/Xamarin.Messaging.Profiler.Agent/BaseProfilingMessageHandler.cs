/*
 * Gives each profiling request handler one shared RunManager, passed in through the constructor,
 * for its ExecuteAsync override to call.
 */
using Xamarin.Messaging.Client;
using JalteDor.Core.Framework;

namespace Xamarin.Messaging.Profiler.Agent
{
	public abstract class BaseProfilingMessageHandler<TMessage> : RequestHandler<TMessage>
	{
		internal readonly RunManager runManager;

		public BaseProfilingMessageHandler(RunManager manager)
		{
			runManager = manager;
		}
	}
}
