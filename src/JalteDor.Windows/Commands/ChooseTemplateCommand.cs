/*
 * Enables the template choice when a SessionViewModel has both a selected template and a valid
 * target.
 */
using JalteDor.Windows.ViewModels;
using System.Windows.Controls;

namespace JalteDor.Windows.Commands
{
    public class ChooseTemplateCommand : BaseCommand
    {
        public override bool CanExecute(object parameter)
        {
            var sessionViewModel = parameter as SessionViewModel;
            if (sessionViewModel == null) return false;
            // Every availability check also refreshes the new-session button's opacity, even when
            // the command then turns out to be disabled.
            sessionViewModel.RefreshNewSessionButtonOpacity();
            return sessionViewModel.CurrentSelectedTemplate != null && sessionViewModel.IsValidTargetSelected;
        }

        public override void Execute(object parameter)
        {
            if (!CanExecute(parameter)) return;
        }
    }
}
