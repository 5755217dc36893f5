/*
 * Filters trace events before passing them to the wrapped listener: a TraceEvent whose message or
 * format string starts with "!" is dropped. Other calls, including TraceData, Write and WriteLine,
 * are inherited from DecoratingTraceListener and forwarded unfiltered.
 */
using System.Diagnostics;

namespace Xamarin.Messaging.Client
{
    public class SystemTraceListener : DecoratingTraceListener
    {
        public SystemTraceListener(TraceListener innerListener)
            : base(innerListener)
        {
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            if (ShouldTrace(format))
            {
                InnerListener.TraceEvent(eventCache, source, eventType, id, format, args);
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (ShouldTrace(message))
            {
                InnerListener.TraceEvent(eventCache, source, eventType, id, message);
            }
        }

        private bool ShouldTrace(string message)
        {
            // The check applies to the raw format string, before any arguments are inserted.
            return !message.StartsWith(@"!");
        }
    }
}
