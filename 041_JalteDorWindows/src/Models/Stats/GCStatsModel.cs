/*
 * Formats garbage-collection statistics for display and shows a dash for every property while
 * Stats is null. Resize and move counts use the stats object's own formatters, and relocated bytes
 * go through the shared size formatter. Each collection line pairs a count with its formatted
 * duration.
 */
using JalteDor.Core;
using JalteDor.Instruments;
using JalteDor.Windows.ViewModels.Extended;

namespace JalteDor.Windows.Models.Stats
{
    public class GCStatsModel : StatsModelBase<IGCStats>
    {
        public string GcResizesAsString => Stats == null ? "-" : Stats.GcResizesAsString();
        public string GcObjectMovesAsString => Stats == null ? "-" : Stats.GcObjectMovesAsString();
        public string GcRelocatedBytesAsString => Stats == null ? "-" : Utils.GetSizeAsString(Stats.GcRelocatedBytes);

        /// <summary>
        /// Renders a count followed by the duration in parentheses, so 12 collections give "12
        /// (&lt;duration text&gt;)"; the three generation lines below follow the same pattern.
        /// </summary>
        public string TotalGcCollectionsAsString =>
            Stats == null
                ? "-"
                : $"{Stats.GcCollections.TotalCollections} ({Utils.GetDurationAsString(Stats.GcCollections.TotalCollectionTime)})";

        public string Gen0CollectionsAsString =>
            Stats == null
                ? "-"
                : $"{Stats.GcCollections.Gen0Collections} ({Utils.GetDurationAsString(Stats.GcCollections.Gen0CollectionTime)})";

        public string Gen1CollectionsAsString =>
            Stats == null
                ? "-"
                : $"{Stats.GcCollections.Gen1Collections} ({Utils.GetDurationAsString(Stats.GcCollections.Gen1CollectionTime)})";

        public string Gen2CollectionsAsString =>
            Stats == null
                ? "-"
                : $"{Stats.GcCollections.Gen2Collections} ({Utils.GetDurationAsString(Stats.GcCollections.Gen2CollectionTime)})";

        public GCStatsModel(IGCStats stats) : base(stats)
        {
        }
    }
}
