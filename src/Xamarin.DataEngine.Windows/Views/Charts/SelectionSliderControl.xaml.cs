/*
 * Shows start and end time labels at the left and right edges; DisableLabels collapses both and
 * removes the control's tooltip.
 */
using System.Windows.Controls;

namespace Xamarin.DataEngine.Windows.Views.Charts
{
	/// <summary>
	/// Lógica interna para SelectionSliderControl.xaml
	/// </summary>
	public partial class SelectionSliderControl : UserControl
	{
		public SelectionSliderControl()
		{
		    InitializeComponent();
		}

	    public void DisableLabels()
	    {
	        InitialTimeSpan.Visibility = System.Windows.Visibility.Collapsed;
	        EndTimeSpan.Visibility = System.Windows.Visibility.Collapsed;
            ToolTip = null;
        }
	}
}
