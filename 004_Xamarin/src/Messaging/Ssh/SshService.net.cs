/*
 * Holds the SSH connection, command set and information provider that Initialize supplies, and
 * passes them to consumers such as the key generator. Until Initialize runs, every property
 * returns null or false. IsConnected and Scp read through to the connection on each access, so
 * they follow its current state, including after teardown.
 */
using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
    public class SshService : ISshService
    {
        private static readonly ITracer tracer = Tracer.Get<SshService>();

        private SshMessagingConnection connection;
        private ISshCommands commands;
        private ISshInformationProvider informationProvider;

        public bool IsConnected
        {
            get
            {
                // Checks only the SSH client and not the inner messaging connection, so it can be
                // true while SshMessagingConnection.IsConnected is false after ConnectAsync.
                return connection != null && 
                       connection.SshClient != null &&
                       connection.SshClient.IsConnected;
            }
        }

        public ISshCommands Commands
        {
            get { return commands; }
        }

        public IMessagingScpClient Scp
        {
            get { return connection != null ? connection.ScpClient : null; }
        }

        public ISshInformationProvider InformationProvider
        {
            get { return informationProvider; }
        }

        public void Initialize(SshMessagingConnection connection, ISshCommands commands, ISshInformationProvider informationProvider)
        {
            this.connection = connection;
            this.commands = commands;
            this.informationProvider = informationProvider;
        }
	}
}
