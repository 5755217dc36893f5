/*
 * Immutable event payload that pairs an agent with its new status and any error text, as received
 * by AgentMonitor's status handler.
 */
namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Agent status data for state changes notifications.
    /// </summary>
    public class AgentStatusData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Xamarin.Messaging.Ssh.AgentStatusData"/> class.
        /// </summary>
        /// <param name="agent">Agent.</param>
        /// <param name="status">Status.</param>
        public AgentStatusData(AgentInfo agent, AgentStatus status, string error = "")
        {
            Agent = agent;
            Status = status;
            // Error defaults to an empty string, so handlers can read it without a null check
            // unless null is passed explicitly.
            Error = error;
        }

        /// <summary>
        /// Gets the specified agent.
        /// </summary>
        /// <value>The agent.</value>
        public AgentInfo Agent { get; }

        /// <summary>
        /// Gets the status of the agent.
        /// </summary>
        /// <value>The status.</value>
        public AgentStatus Status { get; }

        /// <summary>
        /// Gets the error if the status was an error.
        /// </summary>
        /// <value>The error string.</value>
        public string Error { get; }
    }
}
