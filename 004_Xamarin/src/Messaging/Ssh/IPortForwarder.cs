/*
 * Opens and closes forwarded ports, with local as the default direction. The parameterless start
 * returns a port number, the other starts take a port or a bound-port pair, and the matching stop
 * overload receives the same values. It is also IDisposable.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
    public interface IPortForwarder: IDisposable
    {
        int StartForwardedPort(ForwardedPortType type = ForwardedPortType.Local);
        void StartForwardedPort(int port, ForwardedPortType type = ForwardedPortType.Local);
        void StartForwardedPort(int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local);
        void StopForwardedPort(int port, ForwardedPortType type = ForwardedPortType.Local);
        void StopForwardedPort(int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local);
    }
}
