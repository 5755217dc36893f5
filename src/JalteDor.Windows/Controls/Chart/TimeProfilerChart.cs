/*
 * Timeline chart for the time profiler; it passes true, then false, as the two base flags.
 */
namespace JalteDor.Windows.Controls.Chart {
	public class TimeProfilerChart : Chart {
		public TimeProfilerChart (int topMargin, int defaultHeight = 75) : base (topMargin, defaultHeight, true, false) {

		}
	}
}
