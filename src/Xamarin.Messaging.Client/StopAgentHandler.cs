/*
 * Stops the agent only when the message's ClientId equals the agent's own client id. Messages for
 * other ids complete without doing anything.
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
                await agent.StopAsync().ConfigureAwait(false);
            }
        }
    }
}
