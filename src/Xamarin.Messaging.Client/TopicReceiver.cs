/*
 * Read-only pair of a topic name and the stream of typed messages received on it, both fixed at
 * construction.
 */
using System;

namespace Xamarin.Messaging.Client
{
    public class TopicReceiver<T> : ITopicReceiver<T> where T : class
    {
        public TopicReceiver(string topic, IObservable<T> stream)
        {
            Topic = topic;
            Stream = stream;
        }

        public string Topic
        { get; private set; }

        public IObservable<T> Stream
        { get; private set; }
    }
}
