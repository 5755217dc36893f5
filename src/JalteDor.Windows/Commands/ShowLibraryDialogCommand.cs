/*
 * Command that asks a session view model to open the instrument library. It runs only when the
 * parameter is such a session, the session is neither running nor paused, and not all instruments
 * are already shown.
 */
using JalteDor.Windows.Models;
using JalteDor.Windows.ViewModels;

namespace JalteDor.Windows.Commands
{
	public class ShowLibraryDialogCommand : BaseCommand
	{
		public override bool CanExecute (object parameter)
		{
			if (parameter != null) {
				var instrument = parameter as ISessionViewModel;
				if (instrument != null && instrument.Status != SessionStatus.Running 
					&& instrument.Status != SessionStatus.Pause && instrument.AllInstrumentsShown == false) {
					return true;
				}
					return false;
			}
			return false;
		}

		public override void Execute (object parameter)
		{
			// Execute checks CanExecute again, so a direct call with an unsuitable parameter does
			// nothing.
			if (CanExecute (parameter)) {
				var instrument = parameter as ISessionViewModel;
				if (instrument != null) {
					instrument.OnShowLibraryDialogRequested ();
				}
			}
		}
	}
}
