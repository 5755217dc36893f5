/*
 * Adapts an inner observable of messages for one topic so that ending a subscription also
 * unsubscribes that topic on the MQTT client. Subscribe forwards the observer to the inner
 * observable and bundles that subscription with a cleanup action in one CompositeDisposable, so
 * disposing the result does both.
 */
using System;
using System.Net.Mqtt.Client;
using System.Reactive.Disposables;

namespace Xamarin.Messaging.Client
{
  /// <summary>
  /// An observable wrapper for topics and subscriptions.
  /// </summary>
  /// <typeparam name="T"> The type of the observable </typeparam>
  public class TopicObservable<T> : IObservable<T>
  {
    private readonly IClient client;
    private readonly string topic;

    private readonly IObservable<T> innerObservable;
    private static readonly ITracer tracer = Tracer.Get<TopicObservable<T>>();

    /// <summary>
    /// Initializes a new instance of the <see cref="TopicObservable{T}"/> class.
    /// </summary>
    /// <param name="client"> The client. </param>
    /// <param name="topic"> The topic. </param>
    /// <param name="innerObservable"> The inner observable. </param>
    public TopicObservable(IClient client, string topic, IObservable<T> innerObservable)
    {
      this.client = client;
      this.topic = topic;
      this.innerObservable = innerObservable;
    }

    /// <summary>
    /// Subscribes the specified observer.
    /// </summary>
    /// <param name="observer"> The observer. </param>
    /// <returns> The inner subscription. </returns>
    /// <exception cref="System.ArgumentNullException"> observer </exception>
    public IDisposable Subscribe(IObserver<T> observer)
    {
      // The cleanup lambda is async, so Dispose returns once the lambda reaches the unsubscribe
      // await. The unsubscribe is skipped when the client is disconnected, and its failures are
      // traced rather than thrown to the disposer.
      return new CompositeDisposable(
        innerObservable.Subscribe(observer),
        Disposable.Create(async () =>
        {
          // Unsubscribe topic when the subscription is disposed
          if (!client.IsConnected)
          {
            return;
          }

          try
          {
            await client.UnsubscribeAsync(topic).ConfigureAwait(false);
          }
          catch (Exception e)
          {
            tracer.Error(e);
          }
        })
        );
    }
  }
}
