/*
 * Gives the Windows views an area chart type that passes every constructor argument to the shared
 * base unchanged.
 */
using Xamarin.DataEngine.Views.Charts;

namespace Xamarin.DataEngine.Windows.Views.Charts
{
    public class AreaChart : BaseAreaChart
    {
		public AreaChart(int topMargin, int defaultHeight, bool isContinuous, bool shrink, string description) : base(topMargin, defaultHeight, isContinuous, shrink, description)
		{
		}
	}
}
