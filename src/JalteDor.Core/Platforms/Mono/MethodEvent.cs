/*
 * Method records for entry, exit and compilation; only the compilation record carries a code
 * address, a code size and a name, and entry and exit add no fields of their own.
 */
namespace JalteDor.Core.Platforms.Mono
{
    public class MethodEnterEvent : MethodEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class MethodLeaveEvent : MethodEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class MethodJitEvent : MethodEvent
    {
        public long CodeAddress { get; set; }
        public ulong CodeSize { get; set; }
        public string Name { get; set; }

        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }
}
