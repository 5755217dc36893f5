/*
 * Exposes memory statistics as display strings, one property per figure, each calling the matching
 * formatting method on the stats object. The getters are computed on every read rather than
 * cached, so a refreshed binding sees the current Stats value. While Stats is null, each property
 * shows a dash.
 */
using JalteDor.Instruments;
using JalteDor.Windows.ViewModels.Extended;

namespace JalteDor.Windows.Models.Stats
{
    public class MemoryStatsModel : StatsModelBase<IMemoryStats>
    {
        public string TotalAllocatedMemoryAsString => Stats == null ? "-" : Stats.TotalAllocatedMemoryAsString();
        public string TotalAllocatedObjectsAsString => Stats == null ? "-" : Stats.TotalAllocatedObjectsAsString();
        public string TotalAliveObjectsAsString => Stats == null ? "-" : Stats.TotalAliveObjectsAsString();
        public string TotalRetainedSizeAsString => Stats == null ? "-" : Stats.TotalRetainedSizeAsString();
        public string PrivateBytesAsString => Stats == null ? "-" : Stats.PrivateBytesAsString();
        public string WorkingSetAsString => Stats == null ? "-" : Stats.WorkingSetAsString();
        public string VirtualBytesAsString => Stats == null ? "-" : Stats.VirtualBytesAsString();

        public MemoryStatsModel(IMemoryStats stats) : base(stats)
        {
        }
    }
}
