/*
 * Groups the connection state, command, copy and key-information services of one SSH connection.
 */
namespace Xamarin.Messaging.Ssh
{
    public interface ISshService
    {
        bool IsConnected { get; }
        ISshCommands Commands { get; }
        IMessagingScpClient Scp { get; }
        ISshInformationProvider InformationProvider { get; }
    }
}
