using System;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     A topic receiver over a concrete type
    /// </summary>
    /// <typeparam name="T">Type to do the subscription on</typeparam>
    public interface ITopicReceiver<T> where T : class
    {
        /// <summary>
        ///     Gets the subscribed topic, may be partially wilcarded
        /// </summary>
        string Topic { get; }

        /// <summary>
        ///     Gets the stream for the subscription
        /// </summary>
        IObservable<T> Stream { get; }
    }
}
