/*
 * Heap snapshot records: the start and end markers have no fields of their own, while the object
 * record carries an address, a class id, a size and referenced addresses.
 */
namespace JalteDor.Core.Platforms.Mono
{
    public class HeapStartEvent : HeapEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class HeapEndEvent : HeapEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class HeapObjectEvent : HeapEvent
    {
        public long ObjectAddress { get; set; }
        public long ClassId { get; set; }
        public ulong Size { get; set; }
        /// <summary>
        /// As an auto-property this is null until it is assigned, so code that walks it needs a
        /// null check.
        /// </summary>
        public long[] References { get; set; }

        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }
}
