// The window's commands: each carries the key gesture and the menu header it is shown with, and asks
// WPF to check again whether it can run whenever the input changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using JalteDor.Windows.Controls;
using JalteDor.Windows.ViewModels;

namespace JalteDor.Windows.Commands
{
    public abstract class BaseCommand : ICommand
    {
        public KeyGesture Gesture { get; protected set; }

        public string MenuItemHeader { get; protected set; }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);
    }

    // The commands of the instrument list.
    public abstract class BaseInstrumentCommand : BaseCommand
    {
    }

    // The target menu of a MachineTargetView: the local machine, then the targets the session had before.
    public static class MachineTargetCommand
    {
        public static void SetUpContextMenu(MachineTargetView view) =>
            view.ChooseTargetButton.ContextMenu = new ContextMenu { PlacementTarget = view.ChooseTargetButton };

        public static void AddMenuItem(MachineTargetView view, MenuItem item) => view.ChooseTargetButton.ContextMenu.Items.Add(item);

        public static IEnumerable<MenuItem> LoadRecentlyUsed(ISessionViewModel session) =>
            session.RecentlyUsed.ToList().Select(options =>
            {
                var item = new MenuItem { Tag = options, Header = options.ExecutableFileName ?? Environment.MachineName };
                item.Click += (sender, e) => ((SessionViewModel)session).Options = options;
                return item;
            });

        public static void OpenContextMenu(MachineTargetView view) => view.ChooseTargetButton.ContextMenu.IsOpen = true;
    }
}
