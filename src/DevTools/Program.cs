// The program's start:
//   DevTools broker [-port=N]              runs the MQTT broker on 127.0.0.1 until stopped;
//   DevTools agent -port=N [options]       runs the console agent through AgentConsoleRunner, which reads
//                                          its own -name=value options (port, processId, dateTime,
//                                          developerMode, sessionId, culture);
//   DevTools version -port=N               asks the running agent for its version and prints the answer;
//   DevTools profiler -port=N [options]    runs the profiler agent (start, stop and take snapshot handlers);
//   DevTools start -port=N -app=PATH [-forwardPort=N] [-simulator]
//                                          asks it to profile the app, prints the run id and the profiler log path;
//   DevTools snapshot|stop -port=N -run=ID asks it for a heap snapshot of the run, or to stop the run;
//   DevTools ssh -settings=FILE            connects to the build host over SSH (host, sshPort, user, password,
//                                          keyFile and keyPassPhrase lines in FILE, or as options; the
//                                          password makes the key pair the first time), starts the broker and
//                                          the console agent there and asks the agent for its version
//                                          through the forwarded broker port.
// On the build host the program is Broker.exe, DevTools.exe and ProfilerAgent.exe (HostZips.targets),
// started with options only: the name it is started under then gives the command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging;
using Xamarin.Messaging.Client;
using Xamarin.Messaging.Client.Serialization;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Profiler;
using Xamarin.Messaging.Profiler.Agent;
using Xamarin.Messaging.Ssh;

namespace DevTools
{
    public class ConsoleAgent : Agent
    {
        public override string Name => "DevTools";

        public override string Version => typeof(ConsoleAgent).Assembly.GetName().Version.ToString();
    }

    // The broker's own client: it answers which clients the broker has connected.
    public class BrokerAgent : Agent
    {
        readonly MqttServer broker;

        public BrokerAgent(MqttServer broker)
        {
            this.broker = broker;
        }

        public override string Name => BrokerInfo.Name;

        public override string Version => BrokerInfo.Version;

        protected override Task RegisterCustomHandlersAsync(MessageHandlerManager manager) =>
            TryRegisterHandlerAsync(new ActiveClientsHandler(broker));
    }

    public class ActiveClientsHandler : RequestHandler<GetActiveClientsMessage, GetActiveClientsResult>
    {
        readonly MqttServer broker;

        public ActiveClientsHandler(MqttServer broker)
        {
            this.broker = broker;
        }

        protected override Task<GetActiveClientsResult> ExecuteAsync(GetActiveClientsMessage message) =>
            Task.FromResult(new GetActiveClientsResult { ActiveClients = broker.ActiveClients.ToArray() });
    }

    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var command = args.FirstOrDefault();
            if (command?.StartsWith("-") == true)
            {
                var name = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
                command = name == BrokerInfo.Name ? "broker" : name == ProfilerAgentInfo.Get().Name ? "profiler" : "agent";
                args = args.Prepend(command).ToArray();
            }
            var port = int.Parse(Option(args, "port") ?? "1883");
            switch (command)
            {
                case "broker":
                    using (var broker = MqttServer.Create(new MqttConfiguration { Port = port }))
                    {
                        await broker.StartAsync();
                        Console.WriteLine($"Broker listening on 127.0.0.1:{port}");
                        await new AgentConsoleRunner(new BrokerAgent(broker), args.Skip(1).Append($"-port={port}").ToArray()).RunAsync();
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
                case "ssh":
                    var settingsFile = Option(args, "settings");
                    Console.WriteLine(await SshAsync(settingsFile == null ? args : args.Concat(File.ReadAllLines(settingsFile).Select(line => "-" + line)).ToArray()));
                    return 0;
                default:
                    Console.Error.WriteLine("usage: DevTools broker|agent|version|profiler|start|snapshot|stop|ssh [-port=N]");
                    return 2;
            }
        }

        public static string Option(string[] args, string name) =>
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

        // Connects to the build host as the IDE does: with the password the first time, which leaves the key
        // pair that this and later connections use; the service then starts the broker there and the
        // client talks to it through the forwarded port.
        public static async Task<string> SshAsync(string[] args)
        {
            var service = new MessagingService();
            var keyFile = Option(args, "keyFile") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DevTools", "id_rsa");
            var keys = new CustomSshInformationProvider(keyFile, keyFile + ".pub", Option(args, "keyPassPhrase")?.ToSecureString());
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
            var address = Option(args, "host") + ":" + Option(args, "sshPort");
            var user = Option(args, "user");
            var password = Option(args, "password");
            Func<SecureString> passwordProvider = () => password?.ToSecureString();
            var settings = new ConnectionSettings();
            if (!keys.HasKeys() && password != null)
            {
                await service.ConfigureHostAsync(address, user, passwordProvider, keys, settings);
            }

            var result = await service.ConnectAsync(address, user, passwordProvider, keys, settings, CancellationToken.None);
            result.ErrorInfo?.Throw();
            if (!result.IsConnected)
            {
                throw new MessagingException(result.Message ?? "Not connected to " + address);
            }

            try
            {
                var agent = new AgentInfo(new ConsoleAgent().Name, new ConsoleAgent().Version);
                await service.StartAgentAsync(agent);
                var answer = await service.MessagingClient.PostAsync<GetAgentVersionMessage, AgentVersionResult>(new GetAgentVersionMessage { ClientId = agent.ClientId });
                return $"{answer.ClientId} {answer.Version} through 127.0.0.1:{service.Port}";
            }
            finally
            {
                await service.DisconnectAsync();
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
