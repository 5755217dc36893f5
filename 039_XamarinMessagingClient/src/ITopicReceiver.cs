/*
 * Exposes a named topic and an observable stream of class-typed messages for it.
 */
using System;

namespace Xamarin.Messaging.Client
{
    public interface ITopicReceiver<T> where T : class
    {
        string Topic { get; }

        IObservable<T> Stream { get; }
    }
}
