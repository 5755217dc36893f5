/*
 * Declares AreaChart, which adds no behaviour of its own and passes its layout settings and
 * description unchanged to BaseAreaChart.
 */
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Windows;
using Xamarin.DataEngine.Managers;
using Xamarin.DataEngine.Windows.ViewModels.Charts;

namespace Xamarin.DataEngine.Windows.Views.Charts
{
    public class AreaChart : BaseAreaChart
    {
        public AreaChart(int topMargin, int defaultHeight, bool isContinuous, bool shrink, string description) 
            : base(topMargin, defaultHeight, isContinuous, shrink, description)
        {
        }
    }
}
