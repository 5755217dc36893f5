/*
 * The broker's fixed name, and its version taken from the assembly version.
 */
using System;

using Xamarin.Messaging;

namespace Xamarin.Messaging
{
    public static class BrokerInfo
    {
        public static string Name => "Broker";

        public static string Version => ThisAssembly.Version;
    }
}
