/*
 * Answers a ping with an acknowledgement carrying the same ClientId; Task.Run moves the trivial
 * construction onto the thread pool.
 */
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public class PingHandler : RequestHandler<PingMessage, AckMessage>
    {
        protected override async Task<AckMessage> ExecuteAsync(PingMessage message)
        {
            var ack = await Task.Run(() => new AckMessage
            {
                ClientId = message.ClientId
            }).ConfigureAwait(false);

            return ack;
        }
    }
}
