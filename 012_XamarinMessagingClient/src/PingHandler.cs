/*
 * Answers ping requests with an AckMessage that carries back the ping's ClientId, so the sender
 * can match the acknowledgement to the agent it pinged. The reply is built on a thread-pool task,
 * and ConfigureAwait(false) keeps the continuation off the caller's context.
 */
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public class PingHandler : RequestHandler<PingMessage, AckMessage>
    {
        protected override async Task<AckMessage> ExecuteAsync(PingMessage message)
        {
            return await Task.Run(() =>
                                  {
                                      var result = new AckMessage
                                                   {
                                                       ClientId = message.ClientId
                                                   };
                                      return result;
                                  }).ConfigureAwait(false);
        }
    }
}
