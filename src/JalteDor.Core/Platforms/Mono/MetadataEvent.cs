/*
 * Metadata records for classes, images, assemblies, threads, domains and contexts; the class and
 * assembly records add an image id and the others add no fields. The thread loaded and unloaded
 * records derive from the thread record and override Visit again.
 */
namespace JalteDor.Core.Platforms.Mono
{
    public class ClassMetadataEvent : MetadataEvent
    {
        public long ImageId { get; set; }

        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class ImageMetadataEvent : MetadataEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class AssemblyMetadataEvent : MetadataEvent
    {
        public long ImageId { get; set; }

        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class ThreadMetadataEvent : MetadataEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    /// <summary>
    /// This override is what sends the record to its own overload instead of ThreadMetadataEvent's,
    /// because C# picks the overload from the compile-time type of this.
    /// </summary>
    public class ThreadLoadedEvent : ThreadMetadataEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    /// <summary>
    /// The override is needed for the same reason as in the loaded record: it keeps dispatch on
    /// this concrete type.
    /// </summary>
    public class ThreadUnloadedEvent : ThreadMetadataEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class DomainMetadataEvent : MetadataEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class ContextMetadataEvent : MetadataEvent
    {
        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }
}
