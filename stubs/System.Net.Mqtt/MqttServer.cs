// Stand-in for the System.Net.Mqtt library's server: an MQTT broker listening on TCP, handing the
// protocol on to MQTTnet's server.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MQTTnet.Server;

namespace System.Net.Mqtt
{
    public sealed class MqttServer : IDisposable
    {
        readonly MQTTnet.Server.MqttServer server;

        MqttServer(MQTTnet.Server.MqttServer server)
        {
            this.server = server;
        }

        public static MqttServer Create(MqttConfiguration configuration, IPAddress address = null)
        {
            var factory = new MqttServerFactory();
            // Of the configuration only Port is read, so MaximumQualityOfService does not cap the
            // QoS granted to subscriptions, as it does in the library's server.
            var options = factory.CreateServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(address ?? IPAddress.Loopback)
                .WithDefaultEndpointPort(configuration.Port)
                .Build();

            return new MqttServer(factory.CreateMqttServer(options));
        }

        public bool IsRunning => server.IsStarted;

        public IEnumerable<string> ActiveClients => server.GetClientsAsync().GetAwaiter().GetResult().Select(client => client.Id);

        public Task StartAsync() => server.StartAsync();

        public Task StopAsync() => server.StopAsync();

        public void Dispose() => server.Dispose();
    }
}
