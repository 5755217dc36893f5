/*
 * GC record that carries a heap size as an unsigned value and is dispatched through its own
 * processor overload.
 */
namespace JalteDor.Core.Platforms.Mono
{
    public class GcResizeEvent : GcEvent
    {
        public ulong HeapSize { get; set; }

        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }
}
