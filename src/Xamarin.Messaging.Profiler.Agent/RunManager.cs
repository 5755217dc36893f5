// Keeps the active profiling runs by RunId: starts each through an MTouchRunner, forwards its output and
// its end as status-changed messages, stops it, and asks its profiler for a heap snapshot on the run's
// snapshot port.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JalteDor.Core.Platforms.iOS;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Profiler;
using Xamarin.Messaging.Profiler.Agent;

namespace JalteDor.Core.Framework
{
    public class RunManager
    {
        /// <summary>
        /// Entries are added by StartRun, removed by the Exited continuation, and read by the stop
        /// and snapshot handlers, which may run on different threads.
        /// </summary>
        readonly ConcurrentDictionary<string, ActiveRun> runs = new ConcurrentDictionary<string, ActiveRun>();
        readonly Func<IMessagingClient> client;

        public RunManager(Func<IMessagingClient> client)
        {
            this.client = client;
        }

        public Task<StartProfilingResult> StartRun(StartProfilingMessage message)
        {
            // The RunId is 32 hex digits. It names both the run and its log, a .mlpd file in the
            // temp folder that is returned to the caller in Message.
            var runId = Guid.NewGuid().ToString("N");
            var output = Path.Combine(Path.GetTempPath(), runId + ".mlpd");
            var run = new ActiveRun { SnapShotPort = message.ForwardPort };
            run.CurrentRunner = new MTouchRunner(message.ProfileOptions, message.UseLocalSimulator, message.ForwardPort, output);
            // Each output line is forwarded tagged with the RunId. Lines are dropped while the
            // agent has no client.
            run.CurrentRunner.OutputReceived += line => client()?.Send(StatusChangedMessage.OutputReceived(runId, line));
            run.CurrentRunner.Start();
            runs[runId] = run;
            // When the runner exits, the run leaves the table and AppTerminated is sent. The
            // message says "stopped" if StopRun flagged the run, otherwise "exited with code N".
            run.CurrentRunner.Exited.ContinueWith(exit =>
            {
                runs.TryRemove(runId, out _);
                client()?.Send(StatusChangedMessage.AppTerminated(runId, run.StoppedFromWindows ? "stopped" : $"exited with code {exit.Result}"));
            });
            LoggingService.LogInfo(this, "Started run {0}, profiler log {1}", runId, output);
            return Task.FromResult(new StartProfilingResult { RunId = runId, Message = output });
        }

        public async Task StopRun(StopProfilingMessage message)
        {
            var run = Get(message.RunId);
            // The flag is set before stopping, so the Exited continuation reports "stopped"
            // instead of an exit code.
            run.StoppedFromWindows = true;
            await run.CurrentRunner.StopAsync().ConfigureAwait(false);
        }

        // The log profiler takes a heap snapshot when "heapshot" is written to its command port.
        public async Task TakeSnapShot(TakeSnapshotMessage message)
        {
            var run = Get(message.RunId);
            try
            {
                using (var tcp = new TcpClient())
                {
                    // The snapshot port is the ForwardPort given when the run started, reached on
                    // the loopback address. Disposing the TcpClient closes the connection after
                    // the command is written.
                    await tcp.ConnectAsync(IPAddress.Loopback, run.SnapShotPort).ConfigureAwait(false);
                    var command = Encoding.ASCII.GetBytes("heapshot\n");
                    await tcp.GetStream().WriteAsync(command, 0, command.Length).ConfigureAwait(false);
                }
            }
            catch (SocketException e)
            {
                // The failure is reported as a status message and also rethrown, so the requester
                // sees it as well.
                client()?.Send(StatusChangedMessage.ErrorOccurred(message.RunId, JalteDor.Core.ProfileRunErrorKind.SnapshotFailed, e.Message));
                throw;
            }
        }

        /// <summary>
        /// A null RunId, or one that has ended or was never started, throws an ArgumentException.
        /// </summary>
        ActiveRun Get(string runId) =>
            runId != null && runs.TryGetValue(runId, out var run) ? run : throw new ArgumentException($"No active run {runId}");
    }
}
