/*
 * Native sampling records: one holds a list of six-field counter descriptions, and the other two
 * each hold an address, a size and a name, with the binary record also carrying an offset.
 */
using System;
using System.Collections.Generic;

namespace JalteDor.Core.Platforms.Mono
{
    public class SampleCountersDescEvent : SampleEvent
    {
        /// <summary>
        /// Tuple fields are positional (Item1 to Item6), so readers and writers must agree on their
        /// order; the list stays null until it is assigned.
        /// </summary>
        public List<Tuple<string, string, ulong, ulong, ulong, ulong>> Descriptions { get; set;}

        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class SampleUBinEvent : SampleEvent
    {
        public long Address { get; set; }
        public ulong Offset { get; set; }
        public ulong Size { get; set; }
        public string Name { get; set; }

        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }

    public class SampleUSymEvent : SampleEvent
    {
        public long Address { get; set; }
        public ulong Size { get; set; }
        public string Name { get; set; }

        public override void Visit(IEventProcessor processor)
        {
            processor.Visit(this);
        }
    }
}
