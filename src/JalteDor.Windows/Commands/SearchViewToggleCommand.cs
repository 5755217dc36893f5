/*
 * Toggles the filter box of whichever profiling view is visible in the main window, from Ctrl+F or
 * the Search menu item.
 */
using System.Windows;   
using System.Windows.Input;
using JalteDor.Resources.Lang;

namespace JalteDor.Windows.Commands
{
    public class SearchViewToggleCommand : BaseCommand
    {
        public SearchViewToggleCommand()
        {
            Gesture = new KeyGesture(Key.F, ModifierKeys.Control);
            MenuItemHeader = Strings.Search;
        }

        public override bool CanExecute(object parameter)
        {
            return parameter is MainWindow;
        }

        public override void Execute(object parameter)
        {
            if (!(parameter is MainWindow mainWindow)) return;
            // The allocations view is checked first, so if both views are visible only its filter
            // box toggles. If neither view is visible, nothing happens.
            if (mainWindow.AllocationsViewControl.Visibility == Visibility.Visible)
            {
                mainWindow.AllocationsViewControl.ToggleFilterBox();
            }
            else if (mainWindow.TimeProfilerViewControl.Visibility == Visibility.Visible)
            {
                mainWindow.TimeProfilerViewControl.ToggleFilterBox();
            }
        }
    }
}
