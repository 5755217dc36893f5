/*
 * Immutable record of an agent, its status and an error text, which stays empty unless the
 * constructor is given one.
 */
namespace Xamarin.Messaging.Ssh
{
    public class AgentStatusData
    {
        public AgentStatusData(AgentInfo agent, AgentStatus status, string error = "") {
            Agent = agent;
            Status = status;
            Error = error;
        }

        public AgentInfo Agent { get; }

        public AgentStatus Status { get; }

        public string Error { get; }
    }
}
