/*
 * Windows form of the memory-cycles instrument; it only adds its icon as a resource path inside
 * the JalteDor assembly.
 */
using JalteDor.Instruments;

namespace JalteDor.Windows.Models.Instruments.Allocations
{
	public class WindowsCyclesInstrument : CyclesInstrument
	{
		public WindowsCyclesInstrument (Core.Profiler runner)
			: base(runner)
		{
			
		}

		public override string ImageName {
			get {
				return "/JalteDor;component/Resources/profiler-cycles-128.png";
			}
		}
	}
}
