/*
 * Contract for a broker that its owner starts and stops. It exposes its port, its active clients
 * and whether it is running, and it raises ReceiverNotFound and Stopped events.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Messaging
{
    public interface IBroker
    {
        event EventHandler<ReceiverNotFound> ReceiverNotFound;
        event EventHandler Stopped;

        int Port { get; }

        IEnumerable<string> ActiveClients { get; }

        bool IsRunning { get; }

        void Start();

        void Stop();
    }
}
