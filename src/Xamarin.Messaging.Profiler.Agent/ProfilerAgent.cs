// The profiler agent of the build host: it answers start profiling, stop profiling and take snapshot
// requests through handlers that share one RunManager.
using System.Threading.Tasks;
using JalteDor.Core.Framework;
using Xamarin.Messaging.Client;

namespace Xamarin.Messaging.Profiler.Agent
{
    /// <summary>
    /// The agent handles the requests through handlers that all share one RunManager, so a run
    /// started by one request can be stopped or snapshotted by another through its RunId.
    /// </summary>
    public class ProfilerAgent : Xamarin.Messaging.Client.Agent
    {
        readonly RunManager runManager;

        public ProfilerAgent()
        {
            // The lambda reads Client each time a message is sent, so RunManager uses whatever
            // client the agent has at that moment. RunManager's null-conditional sends skip a null
            // client.
            runManager = new RunManager(() => Client);
        }

        public override string Name => ProfilerAgentInfo.Get().Name;

        public override string Version => ProfilerAgentInfo.Get().Version;

        protected override async Task RegisterCustomHandlersAsync(MessageHandlerManager manager)
        {
            // The handlers are registered one at a time, in this order, each awaited before the
            // next.
            await TryRegisterHandlerAsync(new StartProfilingMessageHandler(runManager)).ConfigureAwait(false);
            await TryRegisterHandlerAsync(new StopProfilingMessageHandler(runManager)).ConfigureAwait(false);
            await TryRegisterHandlerAsync(new TakeSnapShotMessageHandler(runManager)).ConfigureAwait(false);
        }
    }

    public class StartProfilingMessageHandler : RequestHandler<StartProfilingMessage, StartProfilingResult>
    {
        readonly RunManager runManager;

        public StartProfilingMessageHandler(RunManager manager)
        {
            runManager = manager;
        }

        protected override Task<StartProfilingResult> ExecuteAsync(StartProfilingMessage message)
        {
            // A message without ProfileOptions logs an empty name here. The run itself is created
            // by RunManager.StartRun, and this handler returns its task.
            LoggingService.LogInfo(this, "Got remote request to start profiling {0}", message.ProfileOptions?.ExecutableFileName);
            return runManager.StartRun(message);
        }
    }
}
