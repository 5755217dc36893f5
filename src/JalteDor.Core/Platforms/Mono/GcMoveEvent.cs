/*
 * GC record that carries an array of object addresses and is dispatched through its own processor
 * overload.
 */
namespace JalteDor.Core.Platforms.Mono
{
    public class GcMoveEvent : GcEvent
    {
        public long[] ObjectAddresses { get; set; }
    
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }
}
