/*
 * Answers a version query on behalf of one agent. When the message's ClientId equals this agent's
 * client id, it replies with that id and the agent's Version. For any other id it echoes the
 * requested id with an empty version string, so the caller can tell a mismatch from a real answer.
 */
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public class AgentVersionHandler : RequestHandler<GetAgentVersionMessage, AgentVersionResult>
    {
        private readonly Agent agent;

        public AgentVersionHandler(Agent agent)
        {
            this.agent = agent;
        }

        protected override async Task<AgentVersionResult> ExecuteAsync(GetAgentVersionMessage message)
        {
            var result = await Task.Run(() =>
            {
                if (message.ClientId == this.agent.Client.Id)
                {
                    return new AgentVersionResult
                    {
                        ClientId = this.agent.Client.Id,
                        Version = this.agent.Version
                    };
                }

                return new AgentVersionResult
                {
                    ClientId = message.ClientId,
                    Version = string.Empty
                };
            }).ConfigureAwait(false);

            return result;
        }
    }
}
