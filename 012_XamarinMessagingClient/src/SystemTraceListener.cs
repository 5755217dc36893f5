/*
 * Listener decorator that drops TraceEvent messages or format strings starting with "!" and passes
 * everything else, including Write, WriteLine and TraceData calls, to the wrapped listener.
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

        /// <summary>
        /// Only the first character is checked: "!skip" is dropped while "skip!" passes. For the
        /// format overload the test runs on the raw format string, before args are applied.
        /// </summary>
        private bool ShouldTrace(string message)
        {
            return !message.StartsWith("!"); // messages that start with ! means ignore them
        }
    }
}
