/*
 * Gives the allocations instrument its own WPF component-resource icon path and passes the
 * profiler service unchanged to the base constructor.
 */
using JalteDor.Core;
using JalteDor.Instruments;

namespace JalteDor.Windows.Models.Instruments.Allocations
{
    public class WindowsAllocationsInstrument : AllocationsInstrument
    {
        public override string ImageName => "/JalteDor;component/Resources/profiler-allocation-128.png";

        public WindowsAllocationsInstrument(ProfilerService runner) : base(runner)
        {
        }
    }
}
