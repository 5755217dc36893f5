/*
 * Agent lifecycle states, from Installing through to Failed, Disconnected or Unknown.
 */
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
        Unknown,
        Initialized
    }
}
