// The session the profiler window shows: its runner with the target options, the instruments it shows out
// of the library of all instruments, and the template chosen for a new session.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JalteDor.Core;
using JalteDor.Instruments;
using JalteDor.Resources.Lang;
using JalteDor.Windows.Core;

namespace JalteDor.Windows.ViewModels
{
    public enum SessionStatus { Stopped, Running, Pause }

    public interface ISessionViewModel
    {
        SessionStatus Status { get; }

        bool AllInstrumentsShown { get; }

        // The targets chosen before the current one, latest first.
        IList<ProfileOptions> RecentlyUsed { get; }

        void OnShowLibraryDialogRequested();
    }

    public interface IShowInCallTree
    {
        void OnShowInCallTree();
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call OnPropertyChanged
    /// with no argument. Handlers run on whatever thread sets the property.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class InstrumentListViewModel : ViewModel
    {
        Instrument currentSelectedInstrument;

        public ObservableCollection<Instrument> Instruments { get; } = new ObservableCollection<Instrument>();

        public Instrument CurrentSelectedInstrument
        {
            get => currentSelectedInstrument;
            // The event is raised even when the same instrument is assigned again.
            set { currentSelectedInstrument = value; OnPropertyChanged(); }
        }
    }

    public class SessionViewModel : ViewModel, ISessionViewModel
    {
        /// <summary>
        /// This starts at the dimmed 0.5. Neither CurrentSelectedTemplate nor Options updates it,
        /// so RefreshNewSessionButtonOpacity must be called after either changes.
        /// </summary>
        double newSessionButtonOpacity = 0.5;

        public SessionViewModel(Profiler runner, IEnumerable<Instrument> library)
        {
            Runner = runner;
            // ToList copies the sequence once, so later changes to the passed collection do not
            // reach Library.
            Library = library.ToList();
        }

        public Profiler Runner { get; }

        public IList<Instrument> Library { get; }

        public InstrumentListViewModel InstrumentList { get; } = new InstrumentListViewModel();

        public IList<ProfileOptions> RecentlyUsed { get; } = new List<ProfileOptions>();

        /// <summary>
        /// A null RunId gives Stopped whatever IsPaused says; with a RunId, IsPaused true gives
        /// Pause.
        /// </summary>
        public SessionStatus Status => !Runner.IsRunning ? SessionStatus.Stopped : Runner.IsPaused ? SessionStatus.Pause : SessionStatus.Running;

        public ProfileOptions Options
        {
            get => Runner.Options;
            // The outgoing options are removed and then put in front, so they appear once and come
            // first. With current A and list [B, A], setting X leaves [A, B]. Remove compares by
            // ProfileOptions' equality, which is not overridden here, so a new ProfileOptions with
            // the same path is a separate entry. The first set also moves the runner's initial
            // default options into the list.
            set
            {
                RecentlyUsed.Remove(Runner.Options);
                RecentlyUsed.Insert(0, Runner.Options);
                Runner.Options = value;
                // Only Options is announced, not IsValidTargetSelected or the button opacity.
                OnPropertyChanged();
            }
        }

        public string CurrentSelectedTemplate { get; set; }

        /// <summary>
        /// A null Options, or an empty path, counts as no target.
        /// </summary>
        public bool IsValidTargetSelected => !string.IsNullOrEmpty(Options?.ExecutableFileName);

        public double NewSessionButtonOpacity
        {
            get => newSessionButtonOpacity;
            private set { newSessionButtonOpacity = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// This is true when every library instrument is in the list. Extra or repeated list
        /// entries do not matter, and an empty library gives true.
        /// </summary>
        public bool AllInstrumentsShown => Library.All(InstrumentList.Instruments.Contains);

        public event EventHandler ShowLibraryDialogRequested;

        /// <summary>
        /// A chosen template together with a target path gives 1; missing either gives 0.5.
        /// </summary>
        public void RefreshNewSessionButtonOpacity() =>
            NewSessionButtonOpacity = CurrentSelectedTemplate != null && IsValidTargetSelected ? 1 : 0.5;

        /// <summary>
        /// This turns false once RunId is cleared, which the runner does when the agent reports
        /// that the app terminated.
        /// </summary>
        public bool CanTakeHeapShot() => Runner.IsRunning;

        /// <summary>
        /// This does not check CanTakeHeapShot; the runner posts whatever RunId it holds.
        /// </summary>
        public Task TakeHeapShot() => Runner.TakeSnapshotAsync();

        public void OnShowLibraryDialogRequested() => ShowLibraryDialogRequested?.Invoke(this, EventArgs.Empty);
    }

    public class MainWindowViewModel : ViewModel
    {
        string imageExtendedViewSource = "RightPanelExpandStyle";
        string menuItemExpandedViewCaption = Strings.ExpandPanel;

        public MainWindowViewModel(SessionViewModel session)
        {
            Session = session;
        }

        public SessionViewModel Session { get; }

        public string ImageExtendedViewSource
        {
            get => imageExtendedViewSource;
            set { imageExtendedViewSource = value; OnPropertyChanged(); }
        }

        public string MenuItemExpandedViewCaption
        {
            get => menuItemExpandedViewCaption;
            set { menuItemExpandedViewCaption = value; OnPropertyChanged(); }
        }

        // An opened trace file becomes the session's target.
        public void OnNewTargetOpened(string fileName) =>
            Session.Options = new ProfileOptions { ApplicationType = PlatformType.mlpd, ExecutableFileName = fileName };
    }
}
