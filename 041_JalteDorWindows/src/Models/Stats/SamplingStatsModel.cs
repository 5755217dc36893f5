/*
 * Presents the three CPU-load figures of the sampling stats as text from the stats object's own
 * formatters, and shows a dash for each while no stats object is present.
 */
using JalteDor.Instruments;
using JalteDor.Windows.ViewModels.Extended;

namespace JalteDor.Windows.Models.Stats
{
    public class SamplingStatsModel : StatsModelBase<ISamplingStats>
    {
        public string CpuLoad1MinAsString => Stats == null ? "-" : Stats.CpuLoad1MinAsString();
        public string CpuLoad5MinAsString => Stats == null ? "-" : Stats.CpuLoad5MinAsString();
        public string CpuLoad15MinAsString => Stats == null ? "-" : Stats.CpuLoad15MinAsString();

        public SamplingStatsModel(ISamplingStats stats) : base(stats)
        {
        }
    }
}
