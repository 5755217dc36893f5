/*
 * Holds the console runner's parsed command-line options; an absent option keeps its type's
 * default.
 */
namespace Xamarin.Messaging.Client
{
    internal class AgentArguments
    {
        internal int Port { get; set; }

        internal string ProcessId { get; set; }

        internal string DateTime { get; set; }

        internal bool DeveloperMode { get; set; }

        internal string SessionId { get; set; }

        internal string Culture { get; set; }
    }
}
