/*
 * Code-behind for the selection slider: InitializeComponent builds the two time labels from the
 * XAML, and DisableLabels hides both labels and clears the control's tooltip.
 */
using System.Windows;
using System.Windows.Controls;

namespace Xamarin.DataEngine.Windows.Views.Charts
{
    /// <summary>
    /// Lógica de interacción para SelectionSliderControl.xaml
    /// </summary>
    public partial class SelectionSliderControl : UserControl
    {
        public SelectionSliderControl()
        {
            InitializeComponent();
        }

        public void DisableLabels()
        {
            // Collapsed, unlike Hidden, also gives up the labels' layout space.
            InitialTimeSpan.Visibility = Visibility.Collapsed;
            EndTimeSpan.Visibility = Visibility.Collapsed;
            ToolTip = null;
        }
    }
}
