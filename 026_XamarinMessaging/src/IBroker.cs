/*
 * Status enums for agents and clients, plus the IBroker contract: a broker started and stopped on
 * a Port that raises events when clients connect or disconnect, when messages go undelivered, and
 * when it stops.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Messaging
{
	public enum AgentStatus
	{
		Installing,
		Starting,
		Running,
		Stopping,
		Failed,
		Disconnected,
		Unknown
	}

	public enum ClientStatus
	{
		Connected,
		Disconnected
	}

	public interface IBroker
	{
		event EventHandler<string> ClientConnected;
		event EventHandler<MessageUndelivered> MessageUndelivered;
		event EventHandler<string> ClientDisconnected;
		event EventHandler Stopped;
		int Port { get; }
		IEnumerable<string> ActiveClients { get; }
		bool IsRunning { get; }
		void Start();
		void Stop();
	}
}
