/*
 * Draws one row per chart on a canvas, shows a hover line with the hovered row's value, and turns
 * left-button drags into a time-range selection. OnInitialized builds Rx streams from the
 * tunneling mouse events and subscribes them on the dispatcher. Mouse-up either ends a drag and
 * reports the range through NewTimeRangeSet, or treats the click as a row pick that sets
 * SelectedIndex. Draw and UpdateDraw ask each chart for its path and keep the selection slider
 * alive while a selection exists. Subscriptions go into three CompositeDisposable groups so each
 * group can be cleared on its own.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Xamarin.DataEngine.Windows.Views.Charts
{
    public class ChartControl : Canvas, IDisposable
    {
        /// <summary>
        /// Holds subscriptions that live as long as the control: mouse-up, hover, drag and
        /// range-report subscriptions.
        /// </summary>
        protected readonly CompositeDisposable SubscriptionDisposables = new CompositeDisposable();
        /// <summary>
        /// Holds one UpdatedStream subscription per added chart; a Reset of Items disposes them
        /// all.
        /// </summary>
        protected readonly CompositeDisposable ModelDisposables = new CompositeDisposable();
        /// <summary>
        /// Holds only the current mouse-down subscription, which SubscribeMouseDown replaces
        /// whenever the additional check changes.
        /// </summary>
        protected readonly CompositeDisposable MouseDisposables = new CompositeDisposable();

        private Line mouseLine = new Line();
        /// <summary>
        /// Used when no check is set; it returns false, so TakeWhile in SubscribeMouseDown ends the
        /// mouse-down subscription at the first press.
        /// </summary>
        private Func<Point, bool> DefaultCheck = _ => false;

        public ChartControl()
        {
            SetCurrentValue(ItemsDependencyProperty, new ObservableCollection<BaseAreaChart>());
        }

        public static readonly DependencyProperty RelativeHeaderProperty = DependencyProperty.Register(
           "RelativeHeader", typeof(FrameworkElement), typeof(ChartControl),
               new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty IsSliderEnabledProperty = DependencyProperty.Register(
            "IsSliderEnabled", typeof(bool), typeof(ChartControl),
            new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Two-way by default, and -1 means no row is selected; any change redraws so the selected
        /// flag passed to DrawPath follows it.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
            "SelectedIndex", typeof(int), typeof(ChartControl),
            new FrameworkPropertyMetadata(
                -1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedIndexChanged));

        public static readonly DependencyProperty ChartHeightProperty = DependencyProperty.Register(
            "ChartHeight", typeof(int), typeof(ChartControl),
            new FrameworkPropertyMetadata(0));

        public static readonly DependencyProperty DefaultVisibleTotalTimeProperty = DependencyProperty.Register(
            "DefaultVisibleTotalTime", typeof(long), typeof(ChartControl),
            new FrameworkPropertyMetadata(BasicVisibleTotalTime));

        /// <summary>
        /// Changing the property moves the CollectionChanged handler from the old collection to the
        /// new one through Listeners.
        /// </summary>
        public static readonly DependencyProperty ItemsDependencyProperty = DependencyProperty.Register(
            "Items",
            typeof(ObservableCollection<BaseAreaChart>),
            typeof(ChartControl),
            new FrameworkPropertyMetadata(
                new ObservableCollection<BaseAreaChart>(),
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                OnItemsChanged));

        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ChartControl control)
                control.Draw();
        }

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ChartControl control)
                control.Listeners(e);
        }

        public ObservableCollection<BaseAreaChart> Items
        {
            get => (ObservableCollection<BaseAreaChart>)GetValue(ItemsDependencyProperty);
            set => SetValue(ItemsDependencyProperty, value);
        }

        private void Listeners(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyCollectionChanged oldValue) oldValue.CollectionChanged -= ItemsChanged;
            if (e.NewValue is ObservableCollection<BaseAreaChart> newValue) newValue.CollectionChanged += ItemsChanged;
        }

        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset redraws every chart first, then disposes the per-chart update subscriptions.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                Draw();
                ModelDisposables.Clear();
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Only the first item of an Add notification is subscribed; other actions, such as
                // Remove, do nothing here.
                if (e.NewItems[0] is BaseAreaChart item)
                {
                    // Each update is marshalled to the dispatcher because UpdateDraw changes
                    // Children, which needs the UI thread.
                    item.UpdatedStream.ObserveOn(DispatcherScheduler.Current)
                        .Subscribe(_ =>
                        {
                            UpdateDraw(item);
                        })
                        .DisposeWith(ModelDisposables);
                }
            }
        }

        public bool IsSliderEnabled
        {
            get => (bool)GetValue(IsSliderEnabledProperty);
            set => SetValue(IsSliderEnabledProperty, value);
        }

        public long DefaultVisibleTotalTime
        {
            get => (long)GetValue(DefaultVisibleTotalTimeProperty);
            set => SetValue(DefaultVisibleTotalTimeProperty, value);
        }

        public FrameworkElement RelativeHeader
        {
            get => (FrameworkElement)GetValue(RelativeHeaderProperty);
            set => SetValue(RelativeHeaderProperty, value);
        }

        public int ChartHeight
        {
            get => (int)GetValue(ChartHeightProperty);
            set => SetValue(ChartHeightProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        /// <summary>
        /// Never returns less than 1, so the divisions in FromNanosecondsToPixel cannot divide by
        /// zero; start 10 and end 10 give 1.
        /// </summary>
        public long VisibleTotalTime => VisibleEndTime - VisibleStartTime > 0 ? VisibleEndTime - VisibleStartTime : 1;

        public long VisibleStartTime { get; set; }
        public long VisibleEndTime { get; set; }

        public long SelectionStartTime { get; set; }
        public long SelectionEndTime { get; set; }

        /// <summary>
        /// One move sample: the position relative to this canvas and whether the left button was
        /// down at that moment.
        /// </summary>
        private struct MouseMovement
        {
            public Point Position { get; set; }
            public bool LeftButtonPressed { get; set; }
        }

        public bool IsMouseOverSlider { get; private set; }

        public bool IsSelecting { get; set; }

        public bool InvertedSelection { get; set; }

        public bool ClickActionOverChart { get; set; }

        public bool SelectionSliderLoaded => selectionSlider != null && Children.Contains(selectionSlider);

        /// <summary>
        /// Default for DefaultVisibleTotalTime; ResetDefaultVisibleTotalTime restores it.
        /// </summary>
        public const long BasicVisibleTotalTime = 80000000000;

        private SelectionSliderControl selectionSlider;

        public IObservable<EventPattern<MouseButtonEventArgs>> MouseUpStream { get; set; }
        public IObservable<EventPattern<MouseEventArgs>> MouseMoveStream { get; set; }

        public IObservable<EventPattern<MouseButtonEventArgs>> MouseDownStream { get; set; }

        private const string TextBrush = "TextBrush";

        public Func<Point, bool> OnMouseDownAdditionCheck
        {
            // Falls back to DefaultCheck while no check is set.
            get => onMouseDownAdditionCheck ?? DefaultCheck;
            set
            {
                onMouseDownAdditionCheck = value;
                // Resubscribing makes the new check apply to the next press and restarts a
                // subscription that TakeWhile had ended.
                SubscribeMouseDown();
            }
        }

        private void OnMouseDownOnChartControl(Point p)
        {
            // Presses outside the canvas's width or height are ignored, so no slider starts there.
            if (IsOverBounds(p))
            {
                AddSelectionSlider(p);
            }
        }

        private void OnMouseUpOnChartControl(Point p)
        {
            if (IsSelecting)
            {
                IsSelecting = false;

                if (InvertedSelection)
                {
                    var auxEndTime = SelectionEndTime;
                    SelectionEndTime = SelectionStartTime;
                    SelectionEndTime = auxEndTime;
                }
                InvertedSelection = false;

                // Reports the empty range 0..0 when the slider is gone or the dragged range has no
                // positive length.
                if (!SelectionSliderLoaded || SelectionStartTime >= SelectionEndTime)
                {
                    RaiseTask(0, 0);
                }
                else
                {
                    // Selection times are offsets inside the visible data, so StartTime is added
                    // to report them as absolute values.
                    var startTime = StartTime + (ulong)SelectionStartTime;
                    var endTime = StartTime + (ulong)SelectionEndTime;
                    RaiseTask(startTime, endTime);
                }
            }
            else
            {
                // A plain click outside the slider drops an existing selection and reports the
                // empty range.
                if (ClickActionOverChart && SelectionSliderLoaded && !IsMouseOverSlider)
                {
                    RemoveSelectionSlider();
                    RaiseTask(0, 0);
                }
                // Rows are ChartHeight plus one pixel tall; with ChartHeight 49, Y = 120 gives
                // 2.4, and the cast makes it row 2.
                var controlIndexSelected = p.Y / (ChartHeight + 1);
                if (controlIndexSelected >= 0 && controlIndexSelected < Items.Count)
                {
                    SelectedIndex = (int)controlIndexSelected;
                }
            }
            // Reset on every mouse-up; AddSelectionSlider sets it again on the next press inside
            // the canvas.
            ClickActionOverChart = false;
        }

        private void RaiseTask(ulong start, ulong end)
        {
            // Only the end value is compared, so a report with the same end as the previous one is
            // dropped.
            if (end == lastTimeSelected) return;
            lastTimeSelected = end;
            if (NewTimeRangeSet == null) return;
            // FromAsync starts the handler's task on subscribe; once it finishes, Throttle waits
            // one second before the cursor is set to the wait cursor on the dispatcher.
            Observable.FromAsync(() => NewTimeRangeSet(start, end)).Throttle(TimeSpan.FromSeconds(1)).ObserveOn(DispatcherScheduler.Current)
                .Subscribe(_ => Mouse.OverrideCursor = Cursors.Wait).DisposeWith(SubscriptionDisposables);
        }

        public event Func<ulong, ulong, Task> NewTimeRangeSet;

        protected override void OnInitialized(EventArgs e)
        {
            // A transparent brush, unlike a null background, lets the canvas receive mouse events
            // over its empty areas.
            Background = new SolidColorBrush(Colors.Transparent);
            // Preview (tunneling) events reach this canvas before its children, such as the
            // slider, can handle them; any button counts as a press, but only the left button
            // counts for release.
            MouseDownStream = Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(
                h => (s, ea) => h(s, ea), h => PreviewMouseDown += h, h => PreviewMouseDown -= h);
            MouseUpStream = Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(
                h => (s, ea) => h(s, ea), h => PreviewMouseLeftButtonUp += h, h => PreviewMouseLeftButtonUp -= h);

            MouseMoveStream = Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(
                h => (s, ea) => h(s, ea), h => PreviewMouseMove += h, h => PreviewMouseMove -= h);
            mouseDown = MouseDownStream.Select(ep => ep.EventArgs.GetPosition(this));
            mouseUp = MouseUpStream.Select(ep => ep.EventArgs.GetPosition(this));
            mouseMove = MouseMoveStream.Select(ep => new { ep, pos = ep.EventArgs.GetPosition(this) })
                .Select(d => new { d, leftButtonPressed = d.ep.EventArgs.LeftButton == MouseButtonState.Pressed })
                .Select(d => new MouseMovement { Position = d.d.pos, LeftButtonPressed = d.leftButtonPressed });
            // The hover timestamp is measured against RelativeHeader when one is set, else against
            // this canvas.
            mouseMoveHeadTimer = MouseMoveStream.Select(ep => GetTimestampFromPoint(ep.EventArgs.GetPosition(RelativeHeader ?? this)));

            mouseUp.ObserveOn(DispatcherScheduler.Current).Subscribe(OnMouseUpOnChartControl).DisposeWith(SubscriptionDisposables);
            SubscribeMouseDown();

            // Pairs each hover timestamp with the position of the move event that follows it.
            var mouseMoveData = mouseMoveHeadTimer.SelectMany(timein => mouseMove.Take(1), (timein, pos) => new { pos, timein });
            mouseMoveData.ObserveOn(DispatcherScheduler.Current).Subscribe(async p =>
            {
                // Picks the row under the pointer the same way as a click; outside the rows the
                // tooltip text stays empty.
                var controlIndexSelected = p.pos.Position.Y / (ChartHeight + 1);
                var text = string.Empty;
                if (controlIndexSelected >= 0 && controlIndexSelected < Items.Count)
                {
                    // The timestamp is offset by VisibleStartTime, scaled by 1e-9 and truncated to
                    // a whole number before ValueAt is called.
                    var xpos = (VisibleStartTime + (long)p.timein) * 1e-9f;
                    var result = await Items[(int)controlIndexSelected].ValueAt((long)xpos);
                    text = result;
                }

                AddMouseLine(p.timein, p.pos.Position, text);
            }).DisposeWith(SubscriptionDisposables);

            // Read once at initialization, so setting IsSliderEnabled later does not add or remove
            // drag selection.
            if (IsSliderEnabled)
            {
                // Each press starts a chain of header timestamps and positions that both stop at
                // the next mouse-up, so a drag only lasts between press and release.
                var mouseDownData =
                    mouseDown.SelectMany(start => mouseMoveHeadTimer.TakeUntil(mouseUp),
                            (start, timein) => new { start, timein })
                        .SelectMany(d => mouseMove.TakeUntil(mouseUp), (d, pos) => new { pos, d.timein, d.start });
                mouseDownData.ObserveOn(DispatcherScheduler.Current).Subscribe(d =>
                {
                    // A move with the left button released ends the selecting state even before
                    // the mouse-up arrives.
                    IsSelecting = d.pos.LeftButtonPressed;
                    if (IsSelecting) ExpandSelectionSlider(d.pos.Position, d.timein, d.start);
                }).DisposeWith(SubscriptionDisposables);
            }
            base.OnInitialized(e);
        }

        /// <summary>
        /// Uses the mouseDown stream built in OnInitialized.
        /// </summary>
        private void SubscribeMouseDown()
        {
            // After Dispose the group is not cleared, and Rx disposes anything added to a disposed
            // CompositeDisposable at once.
            if (!MouseDisposables.IsDisposed) MouseDisposables.Clear();
            mouseDown.ObserveOn(DispatcherScheduler.Current).TakeWhile(OnMouseDownAdditionCheck).Subscribe(OnMouseDownOnChartControl).DisposeWith(MouseDisposables);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            // Only a drag in progress reacts to leaving the canvas.
            if (!IsSelecting) return;
            var p = e.GetPosition(this);
            // Leaving through the left or right edge snaps the slider to the side the pointer left
            // from; leaving through the top or bottom changes nothing.
            if (!IsOverHorizontalBounds(p))
            {
                ExpandToChartEnd(p);
            }
            base.OnMouseLeave(e);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // Chart paths depend on the width, so any size change redraws them.
            Draw();
            base.OnRenderSizeChanged(sizeInfo);
        }

        private void UpdateDraw(BaseAreaChart chart)
        {
            // Removes the element held in RecentPath before adding the new one, so one chart does
            // not leave two paths behind.
            Children.Remove(chart.RecentPath);
            // Label mode draws a description label; other modes draw a path scaled to the visible
            // time and the header width when there is one.
            var path = chart.Mode == DrawMode.Label
                ? chart.DrawDescriptionLabel()
                : chart.DrawPath((ulong)VisibleTotalTime,
                    (long)(RelativeHeader?.ActualWidth ?? ActualWidth), SelectedIndex == Items.IndexOf(chart));
            Children.Add(path);
        }

        public void Refresh()
        {
            foreach (BaseAreaChart chart in Items)
            {
                // Skips charts whose IsDirty is false.
                if (!chart.IsDirty) continue;
                UpdateDraw(chart);
            }
        }

        private void Draw()
        {
            // With no drag and no slider the whole canvas is cleared, including the hover line and
            // text aid; otherwise only the chart paths are removed, so the slider stays.
            if (!IsSelecting && !SelectionSliderLoaded)
            {
                Children.Clear();
            }
            else
            {
                //Remove all recent path
                foreach (BaseAreaChart chartModel in Items.Where(chart => chart.RecentPath != null))
                    Children.Remove(chartModel.RecentPath);
            }

            // The index i decides which chart is drawn as selected.
            for (var i = 0; i < Items.Count; i++)
            {
                var chart = Items[i];
                var path = chart.Mode == DrawMode.Label
                    ? chart.DrawDescriptionLabel()
                    : chart.DrawPath((ulong)VisibleTotalTime, (long)(RelativeHeader?.ActualWidth ?? ActualWidth), SelectedIndex == i);
                Children.Add(path);
            }
        }

        public void ResetDefaultVisibleTotalTime() => DefaultVisibleTotalTime = BasicVisibleTotalTime;

        public double GetTimestampFromPoint(Point location) => GetTimestampFromPoint(location.X);

        /// <summary>
        /// Maps x linearly onto DefaultVisibleTotalTime; on an 800-pixel-wide canvas, x = 200 gives
        /// a quarter of it.
        /// </summary>
        public double GetTimestampFromPoint(double xLocation) => xLocation * DefaultVisibleTotalTime / ActualWidth;

        public void AddSelectionSlider(Point startSelection)
        {
            // An existing slider is reused and only moved; a new one spans the full canvas height.
            if (!Children.Contains(selectionSlider))
            {
                selectionSlider = new SelectionSliderControl
                {
                    Height = ActualHeight,
                };
                selectionSlider.MouseEnter += (o, args) =>
                {
                    // The hover line is hidden while the pointer is over the slider so it does not
                    // cover it.
                    IsMouseOverSlider = true;
                    RemoveMouseLine();
                };
                selectionSlider.MouseLeave += (o, args) =>
                {
                    IsMouseOverSlider = false;
                };
                Children.Add(selectionSlider);
            }
            SetLeft(selectionSlider, startSelection.X);
            // A fresh selection starts with zero width at the pressed point, with start and end
            // times equal.
            selectionSlider.Width = 0;

            ClickActionOverChart = true;
            var time = GetTimestampFromPoint(startSelection);
            SelectionStartTime = (long)time;
            SelectionEndTime = (long)time;
            // The time is treated as nanoseconds: 1e-6 gives milliseconds and a further 1e-3 gives
            // the seconds that TimeSpan.FromSeconds takes.
            var relativeTime = ((double)VisibleStartTime + time) * 1e-6;
            var timeInSeconds = relativeTime * 1e-3;
            // Both labels show the press time as minutes, seconds and milliseconds, for example
            // 1:05.250.
            selectionSlider.InitialTimeSpan.Text = $"{TimeSpan.FromSeconds(timeInSeconds):m\\:ss\\.fff}";
            selectionSlider.EndTimeSpan.Text = $"{TimeSpan.FromSeconds(timeInSeconds):m\\:ss\\.fff}";
        }

        private void ExpandToChartEnd(Point point)
        {
            if (IsBeforeInitialSelectionPoint(point))
            {
                ExpandSelectionToInitial();
            }
            else
            {
                ExpandSelectionToEnd();
            }
        }

        private bool IsBeforeInitialSelectionPoint(Point point)
        {
            var left = GetLeft(selectionSlider);
            // In an inverted drag the anchor is the slider's right edge, because the left edge
            // follows the pointer.
            return point.X <= (InvertedSelection ? left + selectionSlider.Width : left);
        }

        /// <summary>
        /// Keeps the right edge in place while moving the left edge to 0; left 120 and width 50
        /// become left 0 and width 170.
        /// </summary>
        private void ExpandSelectionToInitial()
        {
            var left = GetLeft(selectionSlider);
            SetLeft(selectionSlider, 0);
            selectionSlider.Width += left;
        }

        private void ExpandSelectionToEnd()
        {
            var left = GetLeft(selectionSlider);
            selectionSlider.Width = ActualWidth - left;
        }

        private void ExpandSelectionSlider(Point currentPosition, double time, Point startSelection)
        {
            if (selectionSlider == null) return;
            var relativeTime = ((double)VisibleStartTime + time) * 1e-6;
            // A drag left of its anchor is inverted: the left edge and SelectionStartTime follow
            // the pointer, while otherwise the width and SelectionEndTime do.
            InvertedSelection = currentPosition.X < startSelection.X;
            if (!InvertedSelection)
            {
                // Positions past the right edge are ignored, so the slider never grows beyond the
                // canvas.
                if (currentPosition.X <= ActualWidth)
                {
                    SetLeft(selectionSlider, startSelection.X);
                    selectionSlider.Width = currentPosition.X - startSelection.X;
                    SelectionEndTime = (long)time;
                    selectionSlider.EndTimeSpan.Text = $"{TimeSpan.FromMilliseconds(relativeTime):m\\:ss\\.fff}";
                }
            }
            else
            {
                // In the inverted case, positions at or left of 0 are ignored.
                if (currentPosition.X > 0)
                {
                    SetLeft(selectionSlider, currentPosition.X);
                    // With the anchor at 300 and the pointer at 200, the slider sits at left 200
                    // with width 100.
                    selectionSlider.Width = startSelection.X - currentPosition.X;
                    SelectionStartTime = (long)time;
                    selectionSlider.InitialTimeSpan.Text = $"{TimeSpan.FromMilliseconds(relativeTime):m\\:ss\\.fff}";
                }
            }

            // Elapsed time is the pointer's time minus the time of SelectionStartTime, both offset
            // by VisibleStartTime and converted to milliseconds.
            var elapsed = TimeSpan.FromMilliseconds(relativeTime).Subtract(
                TimeSpan.FromMilliseconds(((double)VisibleStartTime + SelectionStartTime) * 1e-6));
            selectionSlider.ToolTip = new Label { Content = $"Elapsed time: {elapsed:m\\:ss\\.fff}" };
        }

        public void AddMouseLine(double relativeTime, Point currentPosition, string toolTipValue)
        {
            // The text aid from UpdateMouseLinePosition is always removed on hover, even when the
            // line itself is hidden.
            RemoveTextAid();
            if (IsMouseOverSlider) return;
            if (!Children.Contains(mouseLine))
            {
                CreateMouseLine();
            }
            SetLeft(mouseLine, currentPosition.X);
            // With no value the line is moved but its tooltip and stroke keep their earlier
            // settings.
            if(string.IsNullOrEmpty(toolTipValue)) return;
            var aux = new TextBlock {Text = toolTipValue};
            mouseLine.ToolTip = new ToolTip() {Content = aux} ;

            // A "?" value gets a dashed stroke of 2-unit dashes and 4-unit gaps; any other text
            // gets a solid line.
            mouseLine.StrokeDashArray = !string.IsNullOrEmpty(toolTipValue) && toolTipValue != "?" ? new DoubleCollection() : new DoubleCollection { 2, 4 };
        }

        public void UpdateMouseLinePosition(Point point, string header, string footer)
        {
            if (!Children.Contains(mouseLine))
            {
                CreateMouseLine();
            }
            SetLeft(mouseLine, point.X);

            textAid.Inlines.Clear();
            textAid.Inlines.Add(new Run(header));

            // The footer goes on a second line only when it is not empty.
            if (footer != string.Empty)
            {
                textAid.Inlines.Add(new LineBreak());
                textAid.Inlines.Add(new Run(footer));
            }

            textAid.Foreground = Application.Current.FindResource(TextBrush) as Brush;
            textAid.FontWeight = FontWeights.Bold;
            
            // Removing first avoids adding the same element to Children twice, which WPF rejects.
            RemoveTextAid();

            Children.Add(textAid);
            SetLeft(textAid, point.X);
            SetTop(textAid, point.Y);
        }

        readonly TextBlock textAid = new TextBlock();
        private Func<Point, bool> onMouseDownAdditionCheck;
        private IObservable<Point> mouseDown;
        private IObservable<Point> mouseUp;
        private IObservable<MouseMovement> mouseMove;
        private IObservable<double> mouseMoveHeadTimer;
        /// <summary>
        /// End of the last reported range, used by RaiseTask to drop repeated reports.
        /// </summary>
        private ulong lastTimeSelected;
        /// <summary>
        /// Absolute value that RaiseTask adds to the selection offsets.
        /// </summary>
        public ulong StartTime;

        public void RemoveTextAid()
        {
            if (Children.Contains(textAid)) Children.Remove(textAid);
        }

        private void CreateMouseLine()
        {
            // A new vertical line is created each time, as tall as the canvas is at that moment;
            // SetLeft places it afterwards.
            mouseLine = new Line
            {
                X1 = 0,
                X2 = 0,
                Y2 = ActualHeight,
                Y1 = 0,
                Stroke = Application.Current.FindResource(TextBrush) as Brush
            };
            Children.Add(mouseLine);
        }

        public void RemoveSelectionSlider()
        {
            // Setting the field to null makes SelectionSliderLoaded false and lets
            // ExpandSelectionSlider return early.
            Children.Remove(selectionSlider);
            selectionSlider = null;
        }

        private bool IsOverHorizontalBounds(Point position) => position.X >= 0 && position.X <= ActualWidth;

        private bool IsOverBounds(Point position) => IsOverHorizontalBounds(position) && position.Y >= 0 && position.Y <= ActualHeight;

        /// <summary>
        /// Expects a slider to exist; it only places and sizes it.
        /// </summary>
        public void UpdateSelectionSlider(long initialPos, double width)
        {
            SetLeft(selectionSlider, initialPos);
            selectionSlider.Width = width;
        }

        public void RemoveMouseLine()
        {
            Children.Remove(mouseLine);
        }

        /// <summary>
        /// Calls into the slider without a null check, so a slider must be present.
        /// </summary>
        public void DisableUIIndicators()
        {
            selectionSlider.DisableLabels();
        }

        /// <summary>
        /// With 3 charts and ChartHeight 50 this gives 200, the top of a fourth row.
        /// </summary>
        public int GetNextAvailableSpot() => ChartHeight * (Items.Count + 1);

        public void InitializeCharts(string message)
        {
            Children.Clear();
            foreach (var chart in Items)
            {
                // Each chart first gets a label built from the message, then Draw adds the regular
                // paths or labels.
                Children.Add(chart.DrawCustomDescriptionLabel(message));
            }
            Draw();
        }

        /// <summary>
        /// Converts the stored selection times back to pixels so the slider follows changes in the
        /// visible time span or width.
        /// </summary>
        public void UpdateSelectionSliderPosition()
        {
            if (!SelectionSliderLoaded) return;
            var left = FromNanosecondsToPixel(SelectionStartTime);
            var width = FromNanosecondsToPixel(SelectionEndTime) - left;
            UpdateSelectionSlider(left, width);
        }

        /// <summary>
        /// With an 800-pixel width and VisibleTotalTime 1000, 500 gives 400 pixels; the result is
        /// truncated to a whole pixel.
        /// </summary>
        public long FromNanosecondsToPixel(long nanoseconds) => (long)(nanoseconds * (RelativeHeader?.ActualWidth ?? ActualWidth) / VisibleTotalTime);

        protected virtual void Dispose(bool disposing)
        {
            // Disposes all three subscription groups, which detaches the Rx handlers from the
            // mouse events and chart update streams.
            if (disposing)
            {
                SubscriptionDisposables?.Dispose();
                ModelDisposables?.Dispose();
                MouseDisposables?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
