// The profiler's timeline chart: the data engine's area chart without a description, drawn over a visible
// span of time given in nanoseconds as the profiler's long timestamps are.
using System.Windows.Shapes;
using Xamarin.DataEngine.Windows.Views.Charts;

namespace JalteDor.Windows.Controls.Chart
{
    public class Chart : AreaChart
    {
        public Chart(int topMargin, int defaultHeight, bool isContinuous, bool shrink) : base(topMargin, defaultHeight, isContinuous, shrink, null)
        {
        }

        public Path DrawPath(long visibleTime, long relativeWidth, bool isSelected) => DrawPath((ulong)visibleTime, relativeWidth, isSelected);
    }
}
