/*
 * Base listener that forwards every trace and write call unchanged to a wrapped TraceListener, so
 * subclasses override only the calls they want to change. Name reads from the inner listener and
 * writes to both a local field and the inner listener, while IsThreadSafe and Close defer to the
 * wrapped instance as well.
 */
using System;
using System.Diagnostics;

namespace Xamarin.Messaging.Client
{
    public class DecoratingTraceListener : TraceListener
    {
        private string name;

        public DecoratingTraceListener(TraceListener innerListener)
        {
            InnerListener = innerListener;
            if (!String.IsNullOrEmpty(name))
            {
                innerListener.Name = name;
            }
        }

        /// <summary>
        /// Set only in the constructor; the forwarding overrides call it without a null check, so a
        /// null inner listener makes them throw.
        /// </summary>
        protected TraceListener InnerListener { get; private set; }

        public override void Close()
        {
            InnerListener.Close();
        }

        public override bool IsThreadSafe
        {
            get { return InnerListener.IsThreadSafe; }
        }

        /// <summary>
        /// Reads come from the inner listener, so a name set directly on the wrapped instance is
        /// what callers see; writes update both the field and the inner listener.
        /// </summary>
        public override string Name
        {
            get { return InnerListener.Name; }
            set
            {
                name = value;
                if (InnerListener != null)
                {
                    InnerListener.Name = value;
                }
            }
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            InnerListener.TraceData(eventCache, source, eventType, id, data);
        }

        /// <summary>
        /// Passes the params array through as-is to the inner listener's array overload, so the
        /// data items are not wrapped in a second array.
        /// </summary>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            InnerListener.TraceData(eventCache, source, eventType, id, data);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            InnerListener.TraceEvent(eventCache, source, eventType, id);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            InnerListener.TraceEvent(eventCache, source, eventType, id, format, args);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            InnerListener.TraceEvent(eventCache, source, eventType, id, message);
        }

        public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, Guid relatedActivityId)
        {
            InnerListener.TraceTransfer(eventCache, source, id, message, relatedActivityId);
        }

        public override void Write(string message)
        {
            InnerListener.Write(message);
        }

        public override void WriteLine(string message)
        {
            InnerListener.WriteLine(message);
        }
    }
}
