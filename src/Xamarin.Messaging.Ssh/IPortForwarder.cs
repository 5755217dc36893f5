/*
 * Declares disposable starting and stopping of forwarded ports, local by default. Only the
 * parameterless start returns a port number; the other overloads take a port, or a bound port and
 * a port.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
	public interface IPortForwarder : IDisposable
	{
		int StartForwardedPort(ForwardedPortType type = ForwardedPortType.Local);
		void StartForwardedPort(int port, ForwardedPortType type = ForwardedPortType.Local);
		void StartForwardedPort(int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local);
		void StopForwardedPort(int port, ForwardedPortType type = ForwardedPortType.Local);
		void StopForwardedPort(int boundPort, int port, ForwardedPortType type = ForwardedPortType.Local);
	}
}
