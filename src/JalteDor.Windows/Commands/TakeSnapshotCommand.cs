/*
 * Takes a heap snapshot of the session passed as the parameter, from Ctrl+T or its menu item.
 */
using JalteDor.Windows.ViewModels;
using System.Windows.Input;
using JalteDor.Resources.Lang;
using CommandBase = JalteDor.Windows.Commands.BaseCommand;

namespace JalteDor.Windows.Commands
{
    public class TakeSnapshotCommand : CommandBase
    {
        public TakeSnapshotCommand()
        {
            Gesture = new KeyGesture(Key.T, ModifierKeys.Control);
            MenuItemHeader = Strings.TakeSnapshot;
        }

        public override bool CanExecute(object parameter)
        {
            var session = parameter as SessionViewModel;
            var runner = session;
            // A snapshot needs a SessionViewModel that reports it can take a heap shot and whose
            // runner is not paused; anything else disables the command.
            if (session != null && runner.CanTakeHeapShot() && !runner.Runner.IsPaused)
                return true;
            return false;
        }

        public override void Execute(object parameter)
        {
            // Execute repeats the availability check, so pressing the shortcut when a snapshot is
            // not allowed does nothing.
            if (!CanExecute(parameter)) return;
            var session = parameter as SessionViewModel;
            session?.TakeHeapShot();
        }
    }
}
