/*
 * Drives the profiler agent over a real broker. Each test starts a ProfilerAgent and a client
 * named windows, and records every StatusChangedMessage in a replayed stream. Runs are started
 * from small shell scripts written to temp files. Runs are driven through Program.ProfileAsync,
 * through raw PostAsync requests and through the window's SessionViewModel. The tests check the
 * start output, the heapshot command sent to a forwarded TCP port, termination reasons, exit codes
 * and error reports. The static constructor prepends stubs/host to PATH once, before any run
 * starts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using JalteDor.Core;
using JalteDor.Instruments;
using JalteDor.Windows.ViewModels;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Profiler;
using Xamarin.Messaging.Profiler.Agent;
using Xunit;

namespace DevTools.Tests
{
    // The profiler agent runs apps through the mtouch stand-in of stubs/bin; each test app is a script.
    public class ProfilerAgentTests : BrokerTests
    {
        /// <summary>
        /// Walks up parent folders from the test binary folder to the one holding DevTools.sln,
        /// then puts stubs/host first on PATH (colon-separated), so programs there are found before
        /// others of the same name.
        /// </summary>
        static ProfilerAgentTests()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "DevTools.sln")))
                root = Path.GetDirectoryName(root);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "host") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Writes the body as a /bin/sh script under a random name in the temp folder and makes it
        /// executable by the user, so the agent can launch it as the app; for example, App("exit
        /// 3") makes a script that exits with code 3.
        /// </summary>
        static string App(string body)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        /// <summary>
        /// The agent starts before the client connects, so the client's requests find it running.
        /// </summary>
        async Task<(ProfilerAgent, IMessagingConnection, IMessagingClient)> StartAgentAsync()
        {
            var agent = new ProfilerAgent { Port = port };
            await agent.StartAsync();
            var connection = await Program.ConnectAsync("windows", port);
            return (agent, connection, await connection.ConnectAsync());
        }

        // Every status message the agent sends from now on, kept for the test to look up.
        static async Task<IObservable<StatusChangedMessage>> StatusesAsync(IMessagingClient client)
        {
            // Replay keeps every message from Connect onward and hands all of them to each later
            // subscriber, so a status sent before Next subscribes is not lost.
            var statuses = (await client.Receiver.GetMessageReceiverAsync<StatusChangedMessage>()).Stream.Replay();
            statuses.Connect();
            return statuses;
        }

        /// <summary>
        /// Completes with the first recorded or future message in the given state, or fails after
        /// 20 seconds.
        /// </summary>
        static Task<StatusChangedMessage> Next(IObservable<StatusChangedMessage> statuses, StatusChangedState state) =>
            statuses.Where(m => m.State == state).Take(1).Timeout(TimeSpan.FromSeconds(20)).ToTask();

        [Fact]
        public async Task Start_snapshot_and_stop_a_run_from_the_program()
        {
            var (agent, connection, client) = await StartAgentAsync();
            // A loopback listener takes the place of the profiler's command port; the agent is
            // told to forward snapshot commands to it.
            var commands = new TcpListener(IPAddress.Loopback, FreePort());
            commands.Start();
            var statuses = await StatusesAsync(client);

            // The script prints MONO_ENV_OPTIONS, which comes back as an OutputReceived status,
            // and then sleeps so the run stays alive for the snapshot. The reply holds the run id
            // and the output path, separated by a space.
            var started = await Program.ProfileAsync("start", port, new[] { "-app=" + App("echo \"$MONO_ENV_OPTIONS\"; exec sleep 30"), $"-forwardPort={((IPEndPoint)commands.LocalEndpoint).Port}", "-simulator" });
            var runId = started.Split(' ')[0];
            Assert.EndsWith(runId + ".mlpd", started);
            // The option the agent sets for the app names the forward port and the output file
            // from the reply's second field.
            Assert.Equal($"--profile=log:port={((IPEndPoint)commands.LocalEndpoint).Port},output={started.Split(' ')[1]}", (await Next(statuses, StatusChangedState.OutputReceived)).Message);

            // Accepting starts before the snapshot request, so the agent's connection to the port
            // is taken as it arrives.
            var accepted = commands.AcceptTcpClientAsync();
            Assert.Equal("snapshot taken", await Program.ProfileAsync("snapshot", port, new[] { "-run=" + runId }));
            // The snapshot reaches the forwarded port as a single heapshot line.
            using (var reader = new StreamReader((await accepted).GetStream()))
                Assert.Equal("heapshot", await reader.ReadLineAsync());

            Assert.Equal("stopped", await Program.ProfileAsync("stop", port, new[] { "-run=" + runId }));
            var terminated = await Next(statuses, StatusChangedState.AppTerminated);
            // The termination status carries the run id and the reason stopped.
            Assert.Equal((runId, "stopped"), (terminated.RunId, terminated.Message));
            commands.Stop();
            await connection.DisconnectAsync();
            await agent.StopAsync();
        }

        [Fact]
        public async Task Run_that_ends_by_itself_reports_its_exit_code()
        {
            var (agent, connection, client) = await StartAgentAsync();
            var statuses = await StatusesAsync(client);
            // A raw request with no forward port; the script exits at once with code 3.
            var started = await client.PostAsync<StartProfilingMessage, StartProfilingResult>(new StartProfilingMessage
            {
                ProfileOptions = new ProfileOptions { ExecutableFileName = App("exit 3") },
            });
            var terminated = await Next(statuses, StatusChangedState.AppTerminated);
            Assert.Equal((started.RunId, "exited with code 3"), (terminated.RunId, terminated.Message));
            // Once the run has ended by itself, a stop request for it is refused as a messaging
            // error.
            await Assert.ThrowsAnyAsync<MessagingException>(() => client.PostAsync(new StopProfilingMessage { RunId = started.RunId }));
            await connection.DisconnectAsync();
            await agent.StopAsync();
        }

        [Fact]
        public async Task Snapshot_without_profiler_listening_fails_and_reports_the_error()
        {
            var (agent, connection, client) = await StartAgentAsync();
            var statuses = await StatusesAsync(client);
            var started = await client.PostAsync<StartProfilingMessage, StartProfilingResult>(new StartProfilingMessage
            {
                ProfileOptions = new ProfileOptions { ExecutableFileName = App("exec sleep 30") },
                ForwardPort = FreePort(),
            });
            // The failed snapshot both throws for the asker and is broadcast as an ErrorOccurred
            // status of kind SnapshotFailed for that run.
            await Assert.ThrowsAnyAsync<MessagingException>(() => client.PostAsync(new TakeSnapshotMessage { RunId = started.RunId }));
            var error = await Next(statuses, StatusChangedState.ErrorOccurred);
            Assert.Equal((started.RunId, ProfileRunErrorKind.SnapshotFailed), (error.RunId, error.ErrorKind));
            // A run id the agent never issued is refused as well.
            await Assert.ThrowsAnyAsync<MessagingException>(() => client.PostAsync(new TakeSnapshotMessage { RunId = "unknown" }));
            // The script is still sleeping, so the run is stopped explicitly before the agent
            // shuts down.
            await client.PostAsync(new StopProfilingMessage { RunId = started.RunId });
            await connection.DisconnectAsync();
            await agent.StopAsync();
        }

        // The window's snapshot command runs SessionViewModel.TakeHeapShot, which goes to the agent as the program's does.
        [Fact]
        public async Task Session_of_the_window_snapshots_its_run_until_the_run_ends()
        {
            var (agent, connection, client) = await StartAgentAsync();
            var commands = new TcpListener(IPAddress.Loopback, FreePort());
            commands.Start();
            // The session reaches the agent through this test's client, forwards to the local
            // listener and has no instruments.
            var session = new SessionViewModel(new JalteDor.Windows.Core.Profiler(client) { ForwardPort = ((IPEndPoint)commands.LocalEndpoint).Port }, new Instrument[0]);
            session.Options = new ProfileOptions { ExecutableFileName = App("exec sleep 30") };
            // With no run started, taking a heapshot is not allowed.
            Assert.False(session.CanTakeHeapShot());

            await session.Runner.StartAsync();
            Assert.Equal(SessionStatus.Running, session.Status);
            var accepted = commands.AcceptTcpClientAsync();
            await session.TakeHeapShot();
            using (var reader = new StreamReader((await accepted).GetStream()))
                Assert.Equal("heapshot", await reader.ReadLineAsync());

            await session.Runner.StopAsync();
            // Polls every 100 ms for at most 200 tries, about 20 seconds, until the stop shows in
            // the session status; the check after the loop runs either way.
            for (var i = 0; i < 200 && session.Status != SessionStatus.Stopped; i++)
                await Task.Delay(100);
            Assert.False(session.CanTakeHeapShot());
            commands.Stop();
            await connection.DisconnectAsync();
            await agent.StopAsync();
        }
    }
}
