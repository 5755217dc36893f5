// Stand-in for the Merq library's event stream, which no registry serves: the messaging analytics
// (026) push their events to an IEventStream. Events pushed here really reach the observers of their
// type, in memory; nothing is kept for later observers.
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Merq
{
    public interface IEventStream
    {
        void Push<TEvent>(TEvent args);

        IObservable<TEvent> Of<TEvent>();
    }

    public class EventStream : IEventStream
    {
        readonly Subject<object> events = new Subject<object>();

        public void Push<TEvent>(TEvent args) => events.OnNext(args);

        public IObservable<TEvent> Of<TEvent>() => events.OfType<TEvent>();
    }
}
