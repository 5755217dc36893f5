/*
 * Opens the log folder through Utils.OpenLogDirectory, from Ctrl+L or its menu item. The command
 * is always enabled and ignores its parameter.
 */
using System.Windows.Input;
using JalteDor.Core;
using JalteDor.Resources.Lang;

namespace JalteDor.Windows.Commands
{
    public class OpenLogDirectoryCommand : BaseCommand
    {
        public OpenLogDirectoryCommand()
        {
            Gesture = new KeyGesture(Key.L, ModifierKeys.Control);
            MenuItemHeader = Strings.MenuHeader.OpenLogDirectory;
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public override void Execute(object parameter)
        {
            Utils.OpenLogDirectory();
        }
    }
}
