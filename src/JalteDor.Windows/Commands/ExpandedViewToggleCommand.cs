/*
 * Expands or collapses the main window's side panel on Ctrl+E. It then updates the view model's
 * toolbar icon style and menu caption to match the panel's new state.
 */
using System.Windows.Input;
using JalteDor.Resources.Lang;
using JalteDor.Windows.ViewModels;
using JalteDor.Windows.Views;

namespace JalteDor.Windows.Commands
{
    public class ExpandedViewToggleCommand : BaseCommand
    {
        public ExpandedViewToggleCommand()
        {
            Gesture = new KeyGesture(Key.E, ModifierKeys.Control);
            MenuItemHeader = Strings.ExpandPanel;
        }

        /// <summary>
        /// Always enabled; Execute ignores any parameter that is not a MainWindow.
        /// </summary>
        public override bool CanExecute(object parameter) => true;

        public override void Execute(object parameter)
        {
            if (parameter is MainWindow mainWindow)
            {
                var viewState = mainWindow.ExtendedViewControl.Toggle();
                var mainWindowViewModel = mainWindow.DataContext as MainWindowViewModel;

                // Toggle returns the state after the switch, so a collapsed panel gets the expand
                // icon and caption, and an expanded panel gets the collapse pair.
                if (viewState == ExtendedViewMode.Collapsed)
                {
                    mainWindowViewModel.ImageExtendedViewSource = "RightPanelExpandStyle";
                    mainWindowViewModel.MenuItemExpandedViewCaption = Strings.ExpandPanel;
                }
                else
                {
                    mainWindowViewModel.ImageExtendedViewSource = "RightPanelCollapseStyle";
                    mainWindowViewModel.MenuItemExpandedViewCaption = Strings.CollapsePanel;
                }
            }
        }
    }
}
