/*
 * Wraps a callback as a request handler that returns no result. ExecuteAsync calls it
 * synchronously and returns a completed task, so an exception from the callback is thrown directly
 * rather than stored in a task.
 */
using System;
using System.Net.Mqtt;
using System.Runtime.CompilerServices;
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
