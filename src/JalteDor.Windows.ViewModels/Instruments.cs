// The instruments a session can show (allocations, time, memory cycles), each over the session's runner;
// the window's forms of them give the icon.
using JalteDor.Windows.Core;

namespace JalteDor.Instruments
{
    public abstract class Instrument
    {
        protected Instrument(Profiler runner)
        {
            Runner = runner;
        }

        public Profiler Runner { get; }

        public abstract string ImageName { get; }
    }

    public abstract class AllocationsInstrument : Instrument
    {
        protected AllocationsInstrument(Profiler runner) : base(runner)
        {
        }
    }

    public abstract class TimeInstrument : Instrument
    {
        protected TimeInstrument(Profiler runner) : base(runner)
        {
        }
    }

    public abstract class CyclesInstrument : Instrument
    {
        protected CyclesInstrument(Profiler runner) : base(runner)
        {
        }
    }
}
