/*
 * Adapts a synchronous callback into a handler with no result: ExecuteAsync runs the callback
 * inline and returns an already completed task, so callback exceptions are thrown directly instead
 * of faulting a task.
 */
using System;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Client
{
    public class DefaultHandler<TMessage> : RequestHandler<TMessage>
    {
        private Action<TMessage> callback;

        public DefaultHandler(Action<TMessage> callback)
        {
            this.callback = callback;
        }

        protected override Task ExecuteAsync(TMessage message)
        {
            callback(message);
            return Task.FromResult(true);
        }
    }
}
