/*
 * Wraps another TraceListener and forwards every write, trace, flush and close call to it
 * unchanged, serving as a base for listeners that alter only some calls. Subclasses such as
 * SystemTraceListener override selected TraceEvent overloads and call InnerListener directly,
 * while the other overrides here keep passing through. Name and IsThreadSafe are read from the
 * inner listener, so the wrapper reports whatever the wrapped listener reports.
 */
using System.Diagnostics;

namespace Xamarin.Messaging.Client
{
    public class DecoratingTraceListener : TraceListener
    {
        private string name;

        public DecoratingTraceListener(TraceListener innerListener)
        {
            InnerListener = innerListener;

            if (!string.IsNullOrEmpty(name))
            {
                innerListener.Name = name;
            }
        }

        /// <summary>
        /// Set once in the constructor; derived classes use it to reach the wrapped listener after
        /// deciding to let a call through.
        /// </summary>
        protected TraceListener InnerListener
        {
            get; private set;
        }

        public override void Close()
        {
            InnerListener.Close();
        }

        public override void Flush()
        {
            InnerListener.Flush();
        }

        public override bool IsThreadSafe
        {
            get { return InnerListener.IsThreadSafe; }
        }

        /// <summary>
        /// The getter reads the inner listener's name rather than the stored field, so a name set
        /// directly on the inner listener is what callers see.
        /// </summary>
        public override string Name
        {
            get
            {
                return InnerListener.Name;
            }

            set
            {
                name = value;

                // Guards the case where Name is assigned before InnerListener has been set; the
                // value is then only kept in the field.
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
        /// The params array is passed on as the array itself, so the inner listener receives the
        /// same items rather than one nested array.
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

        public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, System.Guid relatedActivityId)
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
