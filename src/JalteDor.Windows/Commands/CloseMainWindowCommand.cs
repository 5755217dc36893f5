/*
 * Closes the main window passed as the command parameter, from Alt+F4 or the Exit menu item.
 */
using System.Windows.Input;
using CommandBase = JalteDor.Windows.Commands.BaseCommand;
using JalteDor.Resources.Lang;

namespace JalteDor.Windows.Commands
{
    public class CloseMainWindowCommand : CommandBase 
    {
        public CloseMainWindowCommand()
        {
            Gesture = new KeyGesture(Key.F4, ModifierKeys.Alt);
            MenuItemHeader = Strings.MenuHeader.Exit;
        }

        /// <summary>
        /// Only a null parameter disables the command; the parameter's type is not checked here,
        /// only by the cast in Execute.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            return parameter != null;
        }

        public override void Execute(object parameter)
        {
            if (!CanExecute(parameter)) return;
			var window = parameter as MainWindow;
	        window.Close ();
        }
    }
}
