/*
 * Builds and opens the target-machine context menu for a MachineTargetView. It prepares the menu,
 * adds the local machine, appends recently used targets, then opens the menu. The command is
 * unavailable while the session is running, or when the view's data context is not a session view
 * model.
 */
using System;
using System.Windows.Controls;
using JalteDor.Core;
using JalteDor.Windows.Controls;
using JalteDor.Windows.ViewModels;

namespace JalteDor.Windows.Commands
{
    public class ChooseMachineCommand : BaseCommand
    {
	    public override bool CanExecute (object parameter)
	    {
			// If there's no parameter, then just disable the button
			// to prevent further actions.
		    if (!(parameter is MachineTargetView machineTargetView) ||
			    !(machineTargetView.DataContext is ISessionViewModel sessionViewModel))
			    return false;

		    // If we're running, don't allow to change options.
		    if (sessionViewModel.Status == SessionStatus.Running)
			    return false;

			// No further validation.
		    return true;
	    }

	    public override void Execute (object parameter)
	    {
		    if (!CanExecute (parameter))
			    return;

		    var machineTargetView = parameter as MachineTargetView;
		    MachineTargetCommand.SetUpContextMenu (machineTargetView);

		    var menuItem = new MenuItem () {
			    Tag = null,
			    Header = Environment.MachineName
		    };
		    // Choosing the local machine replaces the session's options with a new ProfileOptions.
		    menuItem.Click += (sender, e) => {
			    ((SessionViewModel)machineTargetView.DataContext).Options = new ProfileOptions ();
		    };
		    MachineTargetCommand.AddMenuItem (machineTargetView, menuItem);

		    // Append recently used ones.
		    var recentlyUsedItems = MachineTargetCommand.LoadRecentlyUsed (machineTargetView.DataContext as ISessionViewModel);
		    // Recent entries come after the local machine item, and the menu opens only after all
		    // items are added.
		    foreach (var item in recentlyUsedItems)
			    machineTargetView.ChooseTargetButton.ContextMenu.Items.Add (item);

		    MachineTargetCommand.OpenContextMenu (machineTargetView);
	    }
    }
}
