/*
 * Turns method-compilation statistics into text for the compiled-method count and size, and
 * returns a dash for both while no stats object is present.
 */
using JalteDor.Instruments;
using JalteDor.Windows.ViewModels.Extended;

namespace JalteDor.Windows.Models.Stats
{
    public class MethodStatsModel : StatsModelBase<IMethodStats>
    {
        public string CompiledMethodsCountAsString => Stats == null ? "-" : Stats.CompiledMethodsCountAsString();
        public string CompiledMethodsSizeAsString => Stats == null ? "-" : Stats.CompiledMethodsSizeAsString();

        public MethodStatsModel(IMethodStats stats) : base(stats)
        {
        }
    }
}
