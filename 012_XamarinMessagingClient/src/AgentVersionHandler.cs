/*
 * Answers version queries for the agent it was constructed with. The id check decides whether this
 * agent is the one being asked: on a match the reply carries the agent's id and Version. Any other
 * id gets a reply that echoes the requested id with an empty Version, so a reply is always
 * produced.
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
            return await Task.Run(() =>
                                  {
                                      if (message.ClientId == agent.Client.Id)
                                      {
                                          return new AgentVersionResult
                                                 {
                                                     ClientId = agent.Client.Id,
                                                     Version = agent.Version
                                                 };
                                      }

                                      // For example, agent id A and a request for B produce a
                                      // reply with ClientId B and an empty Version, which tells
                                      // the sender this agent is not B.
                                      return new AgentVersionResult
                                             {
                                                 ClientId = message.ClientId,
                                                 Version = string.Empty
                                             };
                                  }).ConfigureAwait(false);
        }
    }
}
