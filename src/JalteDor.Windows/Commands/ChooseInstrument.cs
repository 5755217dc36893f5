/*
 * Enables the instrument choice only when the parameter is an InstrumentListViewModel that has a
 * selected instrument.
 */
using JalteDor.Windows.ViewModels;

namespace JalteDor.Windows.Commands
{
    public class ChooseInstrument : BaseInstrumentCommand
    {
        public override bool CanExecute(object parameter)
        {
            // If there's no parameter, then just disable the button
            // to prevent further actions.
            if (!(parameter is InstrumentListViewModel instrumentsListViewModel)) return false;
            // A list with no current selection keeps the button disabled.
            if (instrumentsListViewModel.CurrentSelectedInstrument == null) return false;

            // No further validation.
            return true;
        }

        public override void Execute(object parameter)
        {
            if (!CanExecute(parameter)) return;
        }
    }
}
