/*
 * Coverage results at assembly, class, method and statement level, held as settable properties
 * that a reader fills in. Each record's Visit passes itself to an IEventProcessor, and the
 * processor overload that runs is chosen by the record's concrete type.
 */
using System;

namespace JalteDor.Core.Platforms.Mono
{
    public class CoverageAssemblyEvent : CoverageEvent
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public string FileName { get; set; }
        public ulong NumberOfMethods { get; set; }
        public ulong FullyCovered { get; set; }
        public ulong PartiallyCovered { get; set; }

        /// <summary>
        /// Double dispatch: `this` is typed as CoverageAssemblyEvent here, so the compiler binds
        /// processor.Visit to the overload for this type. That is why every subclass repeats the
        /// override instead of inheriting one.
        /// </summary>
        public override void Visit (IEventProcessor processor)
        {
            processor.Visit (this);
        }
    }

    public class CoverageClassEvent : CoverageEvent
    {
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public ulong NumberOfMethods { get; set; }
        public ulong FullyCovered { get; set; }
        public ulong PartiallyCovered { get; set; }

        public override void Visit (IEventProcessor processor)
        {
            processor.Visit (this);
        }
    }

    public class CoverageMethodEvent : CoverageEvent
    {
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string MethodName { get; set; }
        public string Signature { get; set; }
        public string FileName { get; set; }
        public ulong Token { get; set; }
        public ulong MethodId { get; set; }
        public ulong Length { get; set; }

        public override void Visit (IEventProcessor processor)
        {
            processor.Visit (this);
        }
    }

    public class CoverageStatementEvent : CoverageEvent
    {
        /// <summary>
        /// The record holds no names; this id and the position values are the only things that
        /// place the statement.
        /// </summary>
        public ulong MethodId { get; set; }
        public ulong Offset { get; set; }
        public ulong Counter { get; set; }
        public ulong Line { get; set; }
        public ulong Column { get; set; }

        public override void Visit (IEventProcessor processor)
        {
            processor.Visit (this);
        }
    }
}
