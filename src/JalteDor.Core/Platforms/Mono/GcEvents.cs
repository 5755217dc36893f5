/*
 * Garbage-collector finalization records: start and end markers that each dispatch to an
 * IEventProcessor, plus abstract bases that group them.
 */
namespace JalteDor.Core.Platforms.Mono
{
    public abstract class GcFinalizeEvent : GcEvent
    {
        /// <summary>
        /// Protected, so only derived types can build one.
        /// </summary>
        protected GcFinalizeEvent () 
        { }
    }

    public class GcFinalizeEndEvent : GcFinalizeEvent
    {
        public override void Visit (IEventProcessor processor)
        {
            processor.Visit (this);
        }
    }

    public class GcFinalizeStartEvent : GcFinalizeEvent
    {
        public override void Visit (IEventProcessor processor)
        {
            processor.Visit (this);
        }
    }

    /// <summary>
    /// Adds only an Address and overrides no Visit, leaving dispatch to the types derived from it.
    /// </summary>
    public abstract class GcFinalizeObjectEvent : GcFinalizeEvent
    {
        protected GcFinalizeObjectEvent () 
        { }

        public long Address { get; set; }
    }
}
