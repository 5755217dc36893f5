/*
 * Forwards a call-tree request to any parameter that implements IShowInCallTree. Any other
 * parameter disables the command, and Execute then does nothing.
 */
using JalteDor.Windows.ViewModels;

namespace JalteDor.Windows.Commands
{
	class ShowInCallTreeCommand : BaseCommand
	{
		public override bool CanExecute (object parameter)
		{
			return parameter is IShowInCallTree;
		}

		public override void Execute (object parameter)
		{
			if (CanExecute (parameter)) {
				(parameter as IShowInCallTree)?.OnShowInCallTree ();
			}
		}
	}
}
