/*
 * Timeline chart for allocations; it passes false for both base flags.
 */
namespace JalteDor.Windows.Controls.Chart
{
	public class AllocationsChart : Chart
	{
		public AllocationsChart (int topMargin, int defaultHeight = 75) : base (topMargin, defaultHeight, false, false)
		{

		}
	}
}
