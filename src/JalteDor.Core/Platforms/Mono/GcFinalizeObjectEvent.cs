/*
 * Start and end records for object finalization; each overrides Visit so that the processor
 * overload for its concrete type is called.
 */
namespace JalteDor.Core.Platforms.Mono
{
    public class GcFinalizeObjectEndEvent : GcFinalizeObjectEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class GcFinalizeObjectStartEvent : GcFinalizeObjectEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }
}
