/*
 * Records for creating and destroying a GC handle share the handle's type, value and backtrace,
 * and only the creation record adds an object address.
 */
using System.Runtime.InteropServices;

namespace JalteDor.Core.Platforms.Mono
{
    public abstract class GcHandleEvent : GcEvent
    {
        /// <summary>
        /// The type is the framework's GCHandleType enum, which is why
        /// System.Runtime.InteropServices is imported.
        /// </summary>
        public GCHandleType HandleType { get; set; }
        public ulong Handle { get; set; }
        public long[] Backtrace { get; set;
        }
    }

    public class GcHandleCreatedEvent : GcHandleEvent
    {
        public long ObjectAddress { get; set; }

        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class GcHandleDestroyedEvent : GcHandleEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }
}
