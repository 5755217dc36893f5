/*
 * Three monitor records (contention, done and fail) that add no fields; each overrides Visit so
 * that the processor overload for its own concrete type is chosen.
 */
namespace JalteDor.Core.Platforms.Mono
{
    public class MonitorContentionEvent : MonitorEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class MonitorDoneEvent : MonitorEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class MonitorFailEvent : MonitorEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }
}
