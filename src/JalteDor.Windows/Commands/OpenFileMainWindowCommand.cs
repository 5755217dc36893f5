/*
 * Shows a file dialog limited to .mlpd trace files and passes the chosen path to the main window
 * view model, from Ctrl+O or the Open menu item.
 */
using Microsoft.Win32;
using JalteDor.Windows.ViewModels;
using System.Windows.Input;
using JalteDor.Resources.Lang;

namespace JalteDor.Windows.Commands
{
    public class OpenFileMainWindowCommand : BaseCommand
    {
        public OpenFileMainWindowCommand()
        {
            Gesture = new KeyGesture(Key.O, ModifierKeys.Control);
            MenuItemHeader = Strings.MenuHeader.Open;
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public override void Execute(object parameter)
        {
            var dialog = new OpenFileDialog
            {
                DefaultExt = ".mlpd",
                Filter = Strings.Wildcard.TraceFiles + "|*.mlpd"
            };
            var result = dialog.ShowDialog();
            // ShowDialog returns null or false when the dialog closes without a confirmed file,
            // and then nothing is opened.
            if (result == null || result.Value == false) return;

            // If the parameter is not a MainWindowViewModel, the chosen file is not used.
            var vm = parameter as MainWindowViewModel;
            vm?.OnNewTargetOpened (dialog.FileName);
        }
    }
}
