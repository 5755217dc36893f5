// The program's start:
//   DevTools broker [-port=N]              runs the MQTT broker on 127.0.0.1 until stopped;
//   DevTools agent -port=N [options]       runs the console agent through AgentConsoleRunner, which reads
//                                          its own -name=value options (port, processId, dateTime,
//                                          developerMode, sessionId, culture);
//   DevTools version -port=N               asks the running agent for its version and prints the answer;
//   DevTools profiler -port=N [options]    runs the profiler agent (start, stop and take snapshot handlers);
//   DevTools start -port=N -app=PATH [-forwardPort=N] [-simulator]
//                                          asks it to profile the app, prints the run id and the profiler log path;
//   DevTools snapshot|stop -port=N -run=ID asks it for a heap snapshot of the run, or to stop the run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Profiler;
using Xamarin.Messaging.Profiler.Agent;

namespace DevTools
{
    public class ConsoleAgent : Agent
    {
        public override string Name => "DevTools";

        public override string Version => typeof(ConsoleAgent).Assembly.GetName().Version.ToString();
    }

    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var command = args.FirstOrDefault();
            var port = int.Parse(Option(args, "port") ?? "1883");
            switch (command)
            {
                case "broker":
                    using (var broker = MqttServer.Create(new MqttConfiguration { Port = port }))
                    {
                        await broker.StartAsync();
                        Console.WriteLine($"Broker listening on 127.0.0.1:{port}");
                        await Task.Delay(Timeout.Infinite);
                    }
                    return 0;
                case "agent":
                    await new AgentConsoleRunner(new ConsoleAgent(), args.Skip(1).ToArray()).RunAsync();
                    return 0;
                case "version":
                    var agent = new AgentInfo(new ConsoleAgent().Name, new ConsoleAgent().Version);
                    var connection = await ConnectAsync("DevToolsClient" + Guid.NewGuid().ToString("N"), port);
                    var client = await connection.ConnectAsync();
                    var result = await client.PostAsync<GetAgentVersionMessage, AgentVersionResult>(new GetAgentVersionMessage { ClientId = agent.ClientId });
                    Console.WriteLine($"{result.ClientId} {result.Version}");
                    await connection.DisconnectAsync();
                    return 0;
                case "profiler":
                    await new AgentConsoleRunner(new ProfilerAgent(), args.Skip(1).ToArray()).RunAsync();
                    return 0;
                case "start":
                case "snapshot":
                case "stop":
                    Console.WriteLine(await ProfileAsync(command, port, args));
                    return 0;
                default:
                    Console.Error.WriteLine("usage: DevTools broker|agent|version|profiler|start|snapshot|stop [-port=N]");
                    return 2;
            }
        }

        static string Option(string[] args, string name) =>
            args.Where(a => a.StartsWith("-" + name + "=")).Select(a => a.Substring(name.Length + 2)).FirstOrDefault();

        // Sends one profiler request to the profiler agent and returns what comes back.
        public static async Task<string> ProfileAsync(string command, int port, string[] args)
        {
            var connection = await ConnectAsync("DevToolsClient" + Guid.NewGuid().ToString("N"), port);
            var client = await connection.ConnectAsync();
            try
            {
                switch (command)
                {
                    case "start":
                        var result = await client.PostAsync<StartProfilingMessage, StartProfilingResult>(new StartProfilingMessage
                        {
                            ProfileOptions = new JalteDor.Core.ProfileOptions { ApplicationType = JalteDor.Core.PlatformType.ios, ExecutableFileName = Option(args, "app") },
                            ForwardPort = int.Parse(Option(args, "forwardPort") ?? "0"),
                            UseLocalSimulator = args.Contains("-simulator"),
                        });
                        return $"{result.RunId} {result.Message}";
                    case "snapshot":
                        await client.PostAsync(new TakeSnapshotMessage { RunId = Option(args, "run") });
                        return "snapshot taken";
                    default:
                        await client.PostAsync(new StopProfilingMessage { RunId = Option(args, "run") });
                        return "stopped";
                }
            }
            finally
            {
                await connection.DisconnectAsync();
            }
        }

        public static async Task<IMessagingConnection> ConnectAsync(string clientId, int port, string host = "127.0.0.1")
        {
            var configuration = new MqttConfiguration().AsMessagingDefault();
            configuration.Port = port;
            var mqttClient = await MqttClient.CreateAsync(host, configuration);
            return new MessagingConnection(mqttClient, new MqttTopicEvaluator(configuration),
                new TopicGenerator(new Dictionary<string, string> { { "{client}", clientId } }),
                SerializationManager.Default, new MqttClientCredentials(clientId),
                new MessagingConfiguration { DefaultWaitingTimeoutSecs = configuration.WaitTimeoutSecs });
        }
    }
}
