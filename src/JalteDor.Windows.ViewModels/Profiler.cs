// The runner of a profiling session on the Windows side: it asks the profiler agent of the build host to
// start the target of Options, to take heap snapshots of the run and to stop it, and ends the run when the
// agent reports that the app terminated.
using System;
using System.Threading.Tasks;
using JalteDor.Core;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Profiler;

namespace JalteDor.Windows.Core
{
    public class Profiler
    {
        readonly IMessagingClient client;
        IDisposable statuses;

        public Profiler(IMessagingClient client)
        {
            this.client = client;
        }

        public ProfileOptions Options { get; set; } = new ProfileOptions();

        // The port the app's log profiler listens on for commands, forwarded to the build host.
        public int ForwardPort { get; set; }

        public bool UseLocalSimulator { get; set; }

        public string RunId { get; private set; }

        public bool IsRunning => RunId != null;

        public bool IsPaused { get; set; }

        public async Task StartAsync()
        {
            statuses?.Dispose();
            statuses = (await client.Receiver.GetMessageReceiverAsync<StatusChangedMessage>().ConfigureAwait(false)).Stream.Subscribe(status =>
            {
                if (status.RunId == RunId && status.State == StatusChangedState.AppTerminated)
                    RunId = null;
            });
            var result = await client.PostAsync<StartProfilingMessage, StartProfilingResult>(new StartProfilingMessage
            {
                ProfileOptions = Options,
                ForwardPort = ForwardPort,
                UseLocalSimulator = UseLocalSimulator,
            }).ConfigureAwait(false);
            RunId = result.RunId;
        }

        public Task TakeSnapshotAsync() => client.PostAsync(new TakeSnapshotMessage { RunId = RunId });

        public Task StopAsync() => client.PostAsync(new StopProfilingMessage { RunId = RunId });
    }
}
