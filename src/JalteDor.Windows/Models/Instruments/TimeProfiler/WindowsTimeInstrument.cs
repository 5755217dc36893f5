/*
 * Gives the time instrument its own WPF component-resource icon path and passes the profiler
 * service unchanged to the base constructor.
 */
using JalteDor.Core;
using JalteDor.Instruments;

namespace JalteDor.Windows.Models.Instruments.TimeProfiler
{
    public class WindowsTimeInstrument : TimeInstrument
    {
        public override string ImageName
            => "/JalteDor;component/Resources/profiler-time-128.png";

        public WindowsTimeInstrument(ProfilerService runner) : base(runner)
        {
        }
    }
}
