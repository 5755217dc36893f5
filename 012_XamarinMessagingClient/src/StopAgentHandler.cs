/*
 * Stops the agent when a stop request names that agent's client id; requests for any other id are
 * ignored and complete without effect.
 */
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public class StopAgentHandler : RequestHandler<StopAgentMessage>
    {
        private readonly Agent agent;

        public StopAgentHandler(Agent agent)
        {
            this.agent = agent;
        }

        protected override async Task ExecuteAsync(StopAgentMessage message)
        {
            if (message.ClientId == agent.Client.Id)
            {
                // Notifies the agent we're stopping
                await agent.StopAsync().ConfigureAwait(false);
            }
        }
    }
}
