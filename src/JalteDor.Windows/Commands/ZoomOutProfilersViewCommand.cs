/*
 * Zooms the profilers chart out on Ctrl+Left when the main window is passed as the parameter.
 */
using JalteDor.Windows.ViewModels;
using System.Windows.Input;
using CommandBase = JalteDor.Windows.Commands.BaseCommand;
using JalteDor.Resources.Lang;

namespace JalteDor.Windows.Commands
{
    public class ZoomOutProfilersViewCommand : CommandBase
    {
        public ZoomOutProfilersViewCommand()
        {
            Gesture = new KeyGesture(Key.Left, ModifierKeys.Control);
            MenuItemHeader = Strings.MenuHeader.ZoomOut;
        }

        public override bool CanExecute(object parameter)
        {
            var mainWindow = parameter as MainWindow;
            // Disabled once the chart scaler is at its minimum. A null or non-MainWindow parameter
            // also returns false here, because both sides are then null and compare equal.
            if (mainWindow?.ProfilersViewControl.ChartScaler.Value == mainWindow?.ProfilersViewControl.ChartScaler.Minimum) return false;
            // With no instruments listed the count is 0, so the command stays disabled.
            return mainWindow?.ProfilersViewControl.ProfilerInstrumentsList.Items.Count > 0;
        }

        public override void Execute(object parameter)
        {
            if (!CanExecute(parameter)) return;
            var mainWindow = parameter as MainWindow;
            mainWindow?.ProfilersViewControl.ZoomOutOfGraph();
        }
    }
}
