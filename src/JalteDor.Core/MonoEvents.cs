// The Mono log's event records (folder 042, Platforms/Mono) and the visitor they dispatch to: every record
// family derives from MonoEvent, and IEventProcessor has one Visit overload per concrete record type.
namespace JalteDor.Core.Platforms.Mono
{
    /// <summary>
    /// A concrete record must implement Visit; that override is where it reaches IEventProcessor,
    /// whose overloads are chosen by the record's concrete type.
    /// </summary>
    public abstract class MonoEvent
    {
        public abstract void Visit(IEventProcessor processor);
    }

    /// <summary>
    /// The family bases add no members to MonoEvent; they only group records, so code can test a
    /// record's family without naming each concrete type.
    /// </summary>
    public abstract class CoverageEvent : MonoEvent { }

    public abstract class ExceptionEvent : MonoEvent { }

    public abstract class GcEvent : MonoEvent { }

    public abstract class HeapEvent : MonoEvent { }

    public abstract class MetadataEvent : MonoEvent { }

    public abstract class MethodEvent : MonoEvent { }

    public abstract class MonitorEvent : MonoEvent { }

    public abstract class SampleEvent : MonoEvent { }

    /// <summary>
    /// An implementer must supply all 34 overloads, even for families it ignores, because the
    /// interface gives no defaults. A new record type therefore needs an overload here and in every
    /// processor.
    /// </summary>
    public interface IEventProcessor
    {
        void Visit(CoverageAssemblyEvent ev);
        void Visit(CoverageClassEvent ev);
        void Visit(CoverageMethodEvent ev);
        void Visit(CoverageStatementEvent ev);
        void Visit(ExceptionClauseEvent ev);
        void Visit(ExceptionThrowEvent ev);
        void Visit(GcFinalizeEndEvent ev);
        void Visit(GcFinalizeStartEvent ev);
        void Visit(GcFinalizeObjectEndEvent ev);
        void Visit(GcFinalizeObjectStartEvent ev);
        void Visit(GcHandleCreatedEvent ev);
        void Visit(GcHandleDestroyedEvent ev);
        void Visit(GcMoveEvent ev);
        void Visit(GcResizeEvent ev);
        void Visit(HeapStartEvent ev);
        void Visit(HeapEndEvent ev);
        void Visit(HeapObjectEvent ev);
        void Visit(ClassMetadataEvent ev);
        void Visit(ImageMetadataEvent ev);
        void Visit(AssemblyMetadataEvent ev);
        void Visit(ThreadMetadataEvent ev);
        void Visit(ThreadLoadedEvent ev);
        void Visit(ThreadUnloadedEvent ev);
        void Visit(DomainMetadataEvent ev);
        void Visit(ContextMetadataEvent ev);
        void Visit(MethodEnterEvent ev);
        void Visit(MethodLeaveEvent ev);
        void Visit(MethodJitEvent ev);
        void Visit(MonitorContentionEvent ev);
        void Visit(MonitorDoneEvent ev);
        void Visit(MonitorFailEvent ev);
        void Visit(SampleCountersDescEvent ev);
        void Visit(SampleUBinEvent ev);
        void Visit(SampleUSymEvent ev);
    }
}
