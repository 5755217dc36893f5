/*
 * Exception records, one for a throw and one for a handler clause, each passing itself to an
 * IEventProcessor through Visit.
 */
namespace JalteDor.Core.Platforms.Mono
{
    public class ExceptionClauseEvent : ExceptionEvent
    {
        public ulong ClauseType { get; set; }
        public ulong ClauseNum { get; set; }
        public long MethodId { get; set; }
        public long Address { get; set; }

        public override void Visit (IEventProcessor processor)
        {
            processor.Visit (this);
        }
    }

    public class ExceptionThrowEvent : ExceptionEvent
    {
        public long Address { get; set; }
        /// <summary>
        /// Stays null unless a reader assigns it, so processors should check it before indexing.
        /// </summary>
        public long [] Backtrace { get; set; }

        public override void Visit (IEventProcessor processor)
        {
            processor.Visit (this);
        }
    }
}
