/*
 * Exercises the messaging layer end to end over a real MQTT broker. BrokerTests starts a broker on
 * a free loopback port before each test and stops it afterwards. The tests get connections through
 * Program.ConnectAsync. They cover connection lifetime and the refusal of a second connect,
 * publish and subscribe, and request and reply, both with an in-process ConsoleAgent and with
 * separate DevTools processes. They also check that a request with no receiver times out. A
 * separate class checks that the exception serializer round-trips exceptions with their Data and
 * refuses some Data value types.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Mqtt;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DevTools;
using Xamarin.Messaging;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;
using Xunit;

namespace DevTools.Tests
{
    // Every test runs against a real broker on a free loopback port.
    public abstract class BrokerTests : IAsyncLifetime
    {
        protected MqttServer broker;
        protected int port;

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port; the number is read from the bound
        /// endpoint and returned after the listener is released.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        /// <summary>
        /// xUnit calls this before each test on a new class instance, so each test gets its own
        /// broker and port.
        /// </summary>
        public async Task InitializeAsync()
        {
            port = FreePort();
            broker = MqttServer.Create(new MqttConfiguration { Port = port });
            await broker.StartAsync();
        }

        /// <summary>
        /// Runs after each test, including failed ones; the broker is stopped before it is
        /// disposed.
        /// </summary>
        public async Task DisposeAsync()
        {
            await broker.StopAsync();
            broker.Dispose();
        }
    }

    public class MessagingTests : BrokerTests
    {
        [Fact]
        public async Task Connect_then_a_second_connect_is_refused()
        {
            // Program.ConnectAsync only builds the connection object; the broker is reached in the
            // connection's own ConnectAsync.
            var connection = await Program.ConnectAsync("client1", port);
            var client = await connection.ConnectAsync();
            Assert.True(client.IsConnected);
            // A second ConnectAsync on a connection that is already connected throws
            // MessagingException instead of reconnecting.
            await Assert.ThrowsAsync<MessagingException>(() => connection.ConnectAsync());
            var reasons = new List<ClientDisconnectedReason>();
            // The handler is attached only now, so the list records the disconnect below and
            // nothing from the refused connect; a clean DisconnectAsync reports exactly one Closed
            // reason.
            connection.Disconnected += (sender, e) => reasons.Add(e.Reason);
            await connection.DisconnectAsync();
            Assert.False(connection.IsConnected);
            Assert.Equal(new[] { ClientDisconnectedReason.Closed }, reasons);
        }

        [Fact]
        public async Task Connect_to_a_port_without_broker_fails()
        {
            // Uses the next port up, where no broker listens. For port 65535 that would be 65536,
            // outside the valid range, so that case wraps to 1; for example, 50000 tries 50001.
            var connection = await Program.ConnectAsync("client1", port + 1 == 65536 ? 1 : port + 1);
            await Assert.ThrowsAnyAsync<Exception>(() => connection.ConnectAsync());
        }

        [Fact]
        public async Task Published_message_reaches_subscriber()
        {
            var receiverConnection = await Program.ConnectAsync("receiver", port);
            var receiver = await receiverConnection.ConnectAsync();
            var messages = await receiver.Receiver.GetMessageReceiverAsync<AgentStatusMessage>();
            // The wait for the first message is set up before the sender connects, so the message
            // cannot pass unobserved; Timeout turns a lost message into a failure after 10 seconds
            // instead of a hang.
            var first = messages.Stream.Take(1).Timeout(TimeSpan.FromSeconds(10)).ToTask();

            var senderConnection = await Program.ConnectAsync("sender", port);
            var sender = await senderConnection.ConnectAsync();
            sender.Send(new AgentStatusMessage { Agent = "a1", Status = AgentStatus.Running });

            var received = await first;
            Assert.Equal("a1", received.Agent);
            Assert.Equal(AgentStatus.Running, received.Status);
            await senderConnection.DisconnectAsync();
            await receiverConnection.DisconnectAsync();
        }

        [Fact]
        public async Task Agent_answers_requests_over_the_broker()
        {
            // The agent joins this test's broker; its Client.Id and Name are how the requests
            // below address it.
            var agent = new ConsoleAgent { Port = port };
            await agent.StartAsync();
            Assert.True(agent.IsRunning);
            var connection = await Program.ConnectAsync("asker", port);
            var client = await connection.ConnectAsync();

            var version = await client.PostAsync<GetAgentVersionMessage, AgentVersionResult>(new GetAgentVersionMessage { ClientId = agent.Client.Id });
            Assert.Equal(agent.Version, version.Version);

            // The reply's Data length equals the third constructor argument, 16.
            var test = await client.PostAsync<TestMessage, TestResult>(new TestMessage(0, 4, 16) { ClientName = agent.Name });
            Assert.Equal(16, test.Data.Length);

            // A ping is acknowledged with the agent's own client id.
            var ack = await client.PostAsync<PingMessage, AckMessage>(new PingMessage { ClientId = agent.Client.Id });
            Assert.Equal(agent.Client.Id, ack.ClientId);

            await connection.DisconnectAsync();
            await agent.StopAsync();
            Assert.False(agent.IsRunning);
        }

        // As the README starts them, each a process of its own: a reply can reach the asker before its
        // wait for it is set up, and the client's stream keeps it for the wait.
        [Fact]
        public async Task Version_requests_in_a_row_are_all_answered_and_the_monitored_agent_keeps_running()
        {
            // Runs DevTools.dll through dotnet with the broker port appended to every command
            // line; standard output is redirected so the replies can be read.
            Process DevTools(string args) => Process.Start(new ProcessStartInfo("dotnet", $"DevTools.dll {args} -port={port}") { RedirectStandardOutput = true });
            using var agent = DevTools("agent -sessionId=t1");
            try
            {
                var started = Stopwatch.StartNew();
                // The agent's first output line announces readiness for session t1, and no version
                // request is sent before it.
                Assert.Equal("XMA-Initialized-t1", await agent.StandardOutput.ReadLineAsync());
                // Ten separate processes in a row, each a new client that connects, asks once and
                // exits.
                for (var i = 0; i < 10; i++)
                {
                    using var version = DevTools("version");
                    Assert.Equal("DevTools0000 0.0.0.0", (await version.StandardOutput.ReadToEndAsync()).Trim());
                }
                // The agent pings itself every 5 seconds and stops when a ping goes unanswered.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, 12 - started.Elapsed.TotalSeconds)));
                Assert.False(agent.HasExited);
            }
            finally
            {
                // Kill runs in finally, so a failed assertion does not leave the agent process
                // running.
                agent.Kill();
            }
        }

        [Fact]
        public async Task Request_without_receiver_times_out()
        {
            var connection = await Program.ConnectAsync("lonely", port);
            var client = await connection.ConnectAsync();
            // No client has the id nobody, so no reply comes, and timeoutSecs of 1 makes PostAsync
            // throw after a second.
            await Assert.ThrowsAnyAsync<Exception>(() =>
                client.PostAsync<GetAgentVersionMessage, AgentVersionResult>(new GetAgentVersionMessage { ClientId = "nobody" }, timeoutSecs: 1));
            await connection.DisconnectAsync();
        }
    }

    public class ExceptionSerializerTests
    {
        [Fact]
        public void Exceptions_and_their_data_come_through_and_other_types_are_refused()
        {
            var serializer = new ExceptionSerializer();
            // The Data entry is set inside the object initializer; a string value survives the
            // round trip.
            var inner = new InvalidOperationException("inner") { Data = { ["run"] = "r1" } };
            // The inner exception of the AggregateException comes back with its concrete type and
            // its Data.
            var back = serializer.Deserialize<Exception>(serializer.Serialize(new AggregateException("outer", inner)));
            Assert.Equal("r1", Assert.IsType<InvalidOperationException>(back.InnerException).Data["run"]);

            // A Version value in Data serializes without error, but deserializing it throws
            // SerializationException, so only some Data value types are accepted on the way back.
            var payload = serializer.Serialize(new InvalidOperationException("x") { Data = { ["version"] = new Version(1, 2) } });
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => serializer.Deserialize<Exception>(payload));
        }
    }
}
