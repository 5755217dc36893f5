/*
 * Ties a subscription on a stream to the MQTT topic the stream came from. Disposing the returned
 * subscription detaches the observer and, when the client is still connected, unsubscribes the
 * client from the topic. The unsubscribe runs inside an async lambda, so Dispose returns before it
 * completes, and its failures are only logged as errors.
 */
using System;
using System.Net.Mqtt;
using System.Reactive.Disposables;

namespace Xamarin.Messaging.Client
{
    public class TopicObservable<T> : IObservable<T>
    {
        private static readonly ITracer tracer = Tracer.Get<TopicObservable<T>>();

        private readonly IMqttClient client;
        private readonly string topic;
        private readonly IObservable<T> innerObservable;

        public TopicObservable(IMqttClient client, string topic, IObservable<T> innerObservable)
        {
            this.client = client;
            this.topic = topic;
            this.innerObservable = innerObservable;
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return new CompositeDisposable(

                this.innerObservable.Subscribe(observer),

                Disposable.Create(async () =>
                {
                    if (this.client.IsConnected)
                    {
                        try
                        {
                            await this.client.UnsubscribeAsync(this.topic).ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            tracer.Error(e);
                        }
                    }
                }));
        }
    }
}
