// The profiler's main window and its views in their plainest form (the window's own files are not in the
// tree): the parts that the commands act on (the profilers view with its chart scale, instrument list and charts, the allocations and time
// views with their filter boxes, the extended panel, the target chooser), Start and Stop buttons for the
// session, and a menu of the commands with their key gestures.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using JalteDor.Instruments;
using JalteDor.Windows.Commands;
using JalteDor.Windows.Controls;
using JalteDor.Windows.Controls.Chart;
using JalteDor.Windows.ViewModels;
using JalteDor.Windows.Views;
using Xamarin.DataEngine.Windows.Views.Charts;

namespace JalteDor.Windows
{
    public class MainWindow : Window
    {
        public MainWindow(MainWindowViewModel viewModel)
        {
            var session = viewModel.Session;
            DataContext = viewModel;
            Title = "Profiler";
            // The list shows the same observable collection that the CollectionChanged handler
            // below watches. SelectedItem binds two-way by default, so choosing a row sets
            // InstrumentListViewModel.CurrentSelectedInstrument, and setting that property selects
            // the row.
            ProfilersViewControl.ProfilerInstrumentsList.ItemsSource = session.InstrumentList.Instruments;
            ProfilersViewControl.ProfilerInstrumentsList.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(InstrumentListViewModel.CurrentSelectedInstrument)) { Source = session.InstrumentList });
            // The time view starts collapsed, so at first only the allocations view shows in the
            // space left over by the docked parts.
            TimeProfilerViewControl.Visibility = Visibility.Collapsed;
            // The target button inherits this DataContext, so its "Options.ExecutableFileName"
            // binding resolves against the session.
            MachineTargetView.DataContext = session;
            // Only instruments added after this handler is attached get a chart. Instruments
            // already in the collection at this point get none. NewItems is null for removals and
            // resets, which is why the empty sequence stands in for it.
            session.InstrumentList.Instruments.CollectionChanged += (sender, e) =>
            {
                foreach (var instrument in e.NewItems?.OfType<Instrument>() ?? Enumerable.Empty<Instrument>())
                {
                    var charts = ProfilersViewControl.Charts;
                    // A TimeInstrument gets a time chart and any other instrument gets an
                    // allocations chart. Each chart takes the next free spot from the chart
                    // control at the moment it is added.
                    charts.Items.Add(instrument is TimeInstrument ? new TimeProfilerChart(charts.GetNextAvailableSpot()) : new AllocationsChart(charts.GetNextAvailableSpot()));
                }
            };
            session.ShowLibraryDialogRequested += (sender, e) =>
            {
                // The library instruments are copied with ToList before any is added, because
                // Except reads Instruments lazily and each Add changes that collection while it is
                // being read. Except also drops duplicates, so each missing instrument is added
                // once and gets one chart through the handler above.
                foreach (var instrument in session.Library.Except(session.InstrumentList.Instruments).ToList())
                    session.InstrumentList.Instruments.Add(instrument);
            };

            var file = new MenuItem { Header = "File" };
            // Each Add puts the command in the menu and also binds its key gesture on the window,
            // with the same parameter for both. The log-directory command needs no parameter, so
            // it gets null.
            Add(file, new OpenFileMainWindowCommand(), viewModel);
            Add(file, new OpenLogDirectoryCommand(), null);
            Add(file, new CloseMainWindowCommand(), this);
            var view = new MenuItem { Header = "View" };
            Add(view, new SearchViewToggleCommand(), this);
            Add(view, new ZoomOutProfilersViewCommand(), this);
            // With no Source set, the header binds to MenuItemExpandedViewCaption on the inherited
            // DataContext, the MainWindowViewModel. The caption therefore follows the view model
            // as the extended view is toggled.
            Add(view, new ExpandedViewToggleCommand(), this).SetBinding(HeaderedItemsControl.HeaderProperty, nameof(MainWindowViewModel.MenuItemExpandedViewCaption));
            var profile = new MenuItem { Header = "Profile" };
            Add(profile, new TakeSnapshotCommand(), session);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(MachineTargetView);
            // The runner's StartAsync and StopAsync go through the Button helper, so their
            // failures show in a message box instead of escaping the click handler.
            buttons.Children.Add(Button("Start", session.Runner.StartAsync));
            buttons.Children.Add(Button("Stop", session.Runner.StopAsync));
            buttons.Children.Add(new Button { Content = "Library", Command = new ShowLibraryDialogCommand(), CommandParameter = session });
            buttons.Children.Add(new Button { Content = "Choose", Command = new ChooseInstrument(), CommandParameter = session.InstrumentList });
            var panel = new DockPanel();
            // Children.Add returns the new child's index, so each SetDock acts on the element just
            // added. DockPanel lays children out in order: the menu, then the buttons, then the
            // extended view on the right, then the profilers view on the left.
            DockPanel.SetDock(panel.Children[panel.Children.Add(new Menu { Items = { file, view, profile } })], Dock.Top);
            DockPanel.SetDock(panel.Children[panel.Children.Add(buttons)], Dock.Top);
            DockPanel.SetDock(panel.Children[panel.Children.Add(ExtendedViewControl)], Dock.Right);
            DockPanel.SetDock(panel.Children[panel.Children.Add(ProfilersViewControl)], Dock.Left);
            // These two views are not given a dock. The last child, the time view, fills whatever
            // space is left.
            panel.Children.Add(AllocationsViewControl);
            panel.Children.Add(TimeProfilerViewControl);
            Content = panel;
        }

        /// <summary>
        /// Property initializers run before the constructor body, so these views exist when the
        /// constructor wires and places them.
        /// </summary>
        public ProfilersView ProfilersViewControl { get; } = new ProfilersView();

        public InstrumentView AllocationsViewControl { get; } = new InstrumentView();

        public InstrumentView TimeProfilerViewControl { get; } = new InstrumentView();

        public ExtendedView ExtendedViewControl { get; } = new ExtendedView();

        public MachineTargetView MachineTargetView { get; } = new MachineTargetView();

        /// <summary>
        /// The command's Gesture supplies both the menu's shortcut text and the window's
        /// KeyBinding, so every command passed here needs one. Library and Choose are wired as
        /// plain buttons instead.
        /// </summary>
        MenuItem Add(MenuItem menu, BaseCommand command, object parameter)
        {
            var item = new MenuItem { Header = command.MenuItemHeader, Command = command, CommandParameter = parameter, InputGestureText = command.Gesture.GetDisplayStringForCulture(CultureInfo.CurrentCulture) };
            InputBindings.Add(new KeyBinding(command, command.Gesture) { CommandParameter = parameter });
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// The click handler is async void, so a failing task would otherwise go unobserved.
        /// Because click() is called inside the try, both an exception thrown before its first
        /// await and one thrown while awaiting end up in a message box titled with the caption.
        /// </summary>
        static Button Button(string caption, Func<Task> click)
        {
            var button = new Button { Content = caption };
            button.Click += async (sender, e) =>
            {
                try
                {
                    await click();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, caption);
                }
            };
            return button;
        }
    }

    public class ProfilersView : DockPanel
    {
        public ProfilersView()
        {
            SetDock(ChartScaler, Dock.Top);
            Children.Add(ChartScaler);
            SetDock(ProfilerInstrumentsList, Dock.Left);
            Children.Add(ProfilerInstrumentsList);
            Children.Add(Charts);
        }

        // A timeline chart for each instrument listed: time for the time instrument, allocations for the others.
        public ChartControl Charts { get; } = new ChartControl { ChartHeight = 75, MinWidth = 300, Items = new ObservableCollection<BaseAreaChart>() };

        public Slider ChartScaler { get; } = new Slider { Minimum = 1, Maximum = 10, LargeChange = 1, Width = 150 };

        public ListBox ProfilerInstrumentsList { get; } = new ListBox();

        /// <summary>
        /// The change is one step of LargeChange (1). The slider keeps Value within Minimum and
        /// Maximum, so at 1 zooming out leaves it at 1. For example, 5 becomes 4.
        /// </summary>
        public void ZoomOutOfGraph() => ChartScaler.Value -= ChartScaler.LargeChange;
    }

    public class InstrumentView : DockPanel
    {
        readonly TextBox filterBox = new TextBox { Visibility = Visibility.Collapsed };

        public InstrumentView()
        {
            SetDock(filterBox, Dock.Top);
            Children.Add(filterBox);
        }

        /// <summary>
        /// Only Visible counts as shown: a Visible box becomes Collapsed, and any other state,
        /// including Hidden, becomes Visible.
        /// </summary>
        public void ToggleFilterBox() =>
            filterBox.Visibility = filterBox.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }
}

namespace JalteDor.Windows.Views
{
    public enum ExtendedViewMode { Collapsed, Expanded }

    public class ExtendedView : System.Windows.Controls.ContentControl
    {
        public ExtendedView()
        {
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The returned mode reports the state after toggling. Visible becomes Collapsed and gives
        /// ExtendedViewMode.Collapsed. Collapsed or Hidden becomes Visible and gives
        /// ExtendedViewMode.Expanded.
        /// </summary>
        public ExtendedViewMode Toggle()
        {
            Visibility = Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            return Visibility == Visibility.Visible ? ExtendedViewMode.Expanded : ExtendedViewMode.Collapsed;
        }
    }
}

namespace JalteDor.Windows.Controls
{
    public class MachineTargetView : ContentControl
    {
        public MachineTargetView()
        {
            ChooseTargetButton = new Button { Content = "Target", Command = new ChooseMachineCommand(), CommandParameter = this };
            // The binding replaces the "Target" content with the chosen options'
            // ExecutableFileName. While that is null, the button shows the machine name, matching
            // the label LoadRecentlyUsed gives such entries.
            ChooseTargetButton.SetBinding(ContentProperty, new System.Windows.Data.Binding("Options.ExecutableFileName") { TargetNullValue = Environment.MachineName });
            Content = ChooseTargetButton;
        }

        public Button ChooseTargetButton { get; }
    }
}
