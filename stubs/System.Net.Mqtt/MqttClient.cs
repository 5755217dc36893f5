// Stand-in for the System.Net.Mqtt library's client: an MQTT 3.1.1 client over TCP that hands the
// protocol on to MQTTnet and exposes the received messages as an observable stream. The stream replays
// to a new observer what it received within the wait timeout (MqttConfiguration.WaitTimeoutSecs), so
// that a reply which arrives before the wait for it subscribes, right after the publish, still reaches it.
using System.Buffers;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;

namespace System.Net.Mqtt
{
    /// <summary>
    /// MqttClient.CreateAsync returns an MqttNetClient that hands each interface call to an MQTTnet
    /// client set up for MQTT 3.1.1, using the port, keep-alive and timeout from MqttConfiguration.
    /// Every received message is pushed into the replay stream. A disconnect that follows a
    /// successful connection ends that stream for good and raises Disconnected. Its reason is
    /// SelfDisconnected after DisconnectAsync, Error when an exception came, and RemoteDisconnected
    /// otherwise.
    /// </summary>
    public interface IMqttClient : IDisposable
    {
        event EventHandler<MqttEndpointDisconnected> Disconnected;

        string Id { get; }

        bool IsConnected { get; }

        IObservable<MqttApplicationMessage> MessageStream { get; }

        Task ConnectAsync(MqttClientCredentials credentials, MqttLastWill will = null, bool cleanSession = false);

        Task SubscribeAsync(string topicFilter, MqttQualityOfService qos);

        Task PublishAsync(MqttApplicationMessage message, MqttQualityOfService qos, bool retain = false);

        Task UnsubscribeAsync(params string[] topics);

        Task DisconnectAsync();
    }

    public static class MqttClient
    {
        public static Task<IMqttClient> CreateAsync(string hostAddress, MqttConfiguration configuration) =>
            Task.FromResult<IMqttClient>(new MqttNetClient(hostAddress, configuration));

        class MqttNetClient : IMqttClient
        {
            readonly string hostAddress;
            readonly MqttConfiguration configuration;
            readonly MQTTnet.IMqttClient client = new MqttClientFactory().CreateMqttClient();
            readonly ReplaySubject<MqttApplicationMessage> messages;
            bool disconnecting;

            public MqttNetClient(string hostAddress, MqttConfiguration configuration)
            {
                this.hostAddress = hostAddress;
                this.configuration = configuration;
                messages = new ReplaySubject<MqttApplicationMessage>(TimeSpan.FromSeconds(configuration.WaitTimeoutSecs));
                client.ApplicationMessageReceivedAsync += e =>
                {
                    messages.OnNext(new MqttApplicationMessage(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                    return Task.CompletedTask;
                };
                client.DisconnectedAsync += e =>
                {
                    if (!e.ClientWasConnected)
                        return Task.CompletedTask;
                    var reason = disconnecting ? DisconnectedReason.SelfDisconnected :
                        e.Exception == null ? DisconnectedReason.RemoteDisconnected : DisconnectedReason.Error;
                    messages.OnCompleted();
                    Disconnected?.Invoke(this, new MqttEndpointDisconnected(reason, e.Exception?.Message ?? e.ReasonString));
                    return Task.CompletedTask;
                };
            }

            public event EventHandler<MqttEndpointDisconnected> Disconnected;

            public string Id { get; private set; }

            public bool IsConnected => client.IsConnected;

            public IObservable<MqttApplicationMessage> MessageStream => messages;

            /// <summary>
            /// Here ConnectAsync gives a plain Task, unlike System.Net.Mqtt, whose ConnectAsync
            /// returns the session state.
            /// </summary>
            public async Task ConnectAsync(MqttClientCredentials credentials, MqttLastWill will = null, bool cleanSession = false)
            {
                var options = new MqttClientOptionsBuilder()
                    .WithTcpServer(hostAddress, configuration.Port)
                    .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V311)
                    .WithClientId(credentials.ClientId)
                    .WithCleanSession(cleanSession)
                    .WithKeepAlivePeriod(TimeSpan.FromSeconds(configuration.KeepAliveSecs))
                    .WithTimeout(TimeSpan.FromSeconds(configuration.WaitTimeoutSecs));
                if (credentials.UserName != null)
                    options.WithCredentials(credentials.UserName, credentials.Password);
                if (will != null)
                    options.WithWillTopic(will.Topic).WithWillPayload(will.Payload)
                        .WithWillQualityOfServiceLevel((MqttQualityOfServiceLevel)will.QualityOfService).WithWillRetain(will.Retain);

                try
                {
                    await client.ConnectAsync(options.Build(), CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is MqttException))
                {
                    throw new MqttClientException($"Client {credentials.ClientId} could not connect to {hostAddress}:{configuration.Port}: {ex.Message}", ex);
                }

                Id = credentials.ClientId;
            }

            public async Task SubscribeAsync(string topicFilter, MqttQualityOfService qos)
            {
                try
                {
                    await client.SubscribeAsync(topicFilter, (MqttQualityOfServiceLevel)qos).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw new MqttClientException($"Client {Id} could not subscribe to {topicFilter}: {ex.Message}", ex);
                }
            }

            public Task PublishAsync(MqttApplicationMessage message, MqttQualityOfService qos, bool retain = false) =>
                client.PublishAsync(new MqttApplicationMessageBuilder()
                    .WithTopic(message.Topic)
                    .WithPayload(message.Payload)
                    .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
                    .WithRetainFlag(retain)
                    .Build());

            public async Task UnsubscribeAsync(params string[] topics)
            {
                foreach (var topic in topics)
                    await client.UnsubscribeAsync(topic).ConfigureAwait(false);
            }

            public async Task DisconnectAsync()
            {
                disconnecting = true;
                await client.DisconnectAsync().ConfigureAwait(false);
            }

            public void Dispose() => client.Dispose();
        }
    }
}
