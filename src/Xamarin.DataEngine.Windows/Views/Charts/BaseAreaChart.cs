/*
 * Abstract base for filled area charts drawn along a timeline. Update swaps in a PlottingModel,
 * raises Updated and marks IsDirty. DrawPath then turns the first series into a frozen
 * StreamGeometry, clears IsDirty and remembers the result in RecentPath. Values rise upward from a
 * baseline at y = TopMargin, scaled to at most DefaultHeight. Brushes start from fixed colours and
 * are replaced by same-named application resources when those exist. The class also offers a
 * background lookup of the label nearest a timestamp and a description label rendered as text
 * geometry.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Xamarin.DataEngine.Plotting;
using Path = System.Windows.Shapes.Path;
using IPlottingSeriesExtensions = Xamarin.DataEngine.Plotting.IPlottingSeriesExtensions;

namespace Xamarin.DataEngine.Windows.Views.Charts {
    public abstract class BaseAreaChart {
        const int LabelLeftMargin = 10;
        /// <summary>
        /// Set once in the constructor as TopMargin - 0.66 * DefaultHeight, rounded; for example,
        /// topMargin 60 and height 50 give 60 - 33 = 27.
        /// </summary>
        readonly int LabelBottomMargin;

        /// <summary>
        /// DefaultHeight is the pixel height of a full-scale value. TopMargin is the y coordinate
        /// of the baseline that the area grows up from.
        /// </summary>
        protected int DefaultHeight;
        protected int TopMargin;

        const string ChartBrushName = "ChartBrush";
        const string SelectedChartBrushName = "SelectedChartBrush";
        const string TextBrushName = "TextBrush";

        protected PlottingModel Data { get; set; }

        public string Description { get; set; }

        public bool IsNonContinuous { get; }

        public bool Shrink { get; }

        public Path RecentPath { get; protected set; }

        /// <summary>
        /// Divisor for vertical scaling that is never 0: it falls back to 1 when the model has no
        /// data or the first series' maximum is 0.
        /// </summary>
        protected long MaxValue {
            get {
                if (!Data.HasData) {
                    return 1;
                }

                var temp = Data.ChartSeries? [0].MaxYValue;
                if (temp == 0) {
                    return 1;
                }

                return (long) temp;
            }
        }

        /// <summary>
        /// Each access builds a new observable over the Updated event, looked up by name. The
        /// handler is attached only when someone subscribes.
        /// </summary>
        internal IObservable<EventPattern<EventArgs>> UpdatedStream {
            get { return Observable.FromEventPattern<EventArgs>(this, "Updated"); }
        }

        /// <summary>
        /// Set true by Update and cleared by DrawPath only after a new geometry is built; the
        /// no-data return path leaves it as it was.
        /// </summary>
        internal bool IsDirty { get; set; }

        public static BaseAreaChart Empty { get; set; }

        public object Tag { get; set; }

        public DrawMode Mode { get; set; }

        /// <summary>
        /// The chained this() runs first, so brushes are already resolved from application
        /// resources before the fields below are assigned.
        /// </summary>
        protected BaseAreaChart(int topMargin, int defaultHeight, bool isContinuous, bool shrink, string description) 
            : this() {
                Data = new PlottingModel();

                if (topMargin <= DefaultHeight) {
                    throw new ApplicationException("topMargin cannot be smaller than DefaultHeight");
                }

                TopMargin = topMargin;
                DefaultHeight = defaultHeight;
                IsNonContinuous = !isContinuous;
                Shrink = shrink;

                Description = description;
                LabelBottomMargin = Convert.ToInt32(TopMargin - DefaultHeight * 0.66);
        }

        /// <summary>
        /// These initializers run before the private constructor body, which may replace each brush
        /// with an application resource.
        /// </summary>
        SolidColorBrush ChartBrush = (SolidColorBrush)new BrushConverter()
            .ConvertFrom ("#3f6359");
        SolidColorBrush SelectedChartBrush = (SolidColorBrush)new BrushConverter()
            .ConvertFrom ("#FFB2D9FF");
        SolidColorBrush TextBrush = (SolidColorBrush)new BrushConverter()
            .ConvertFrom ("#F1F1F1");
        /// <summary>
        /// Requires Application.Current. Each lookup keeps the default colour when the key is
        /// missing or the resource is not a SolidColorBrush.
        /// </summary>
        BaseAreaChart ()
        {
            if (Application.Current.TryFindResource(SelectedChartBrushName) is SolidColorBrush selectedBrush)
            {
                SelectedChartBrush = selectedBrush;
            }

            if (Application.Current.TryFindResource(ChartBrushName) is SolidColorBrush chartBrush)
            {
                ChartBrush = chartBrush;
            }

            if (Application.Current.TryFindResource(TextBrushName) is SolidColorBrush textBrush)
            {
                TextBrush = textBrush;
            }
        }

        /// <summary>
        /// The same brush is used for outline and fill, switching to the selected brush when
        /// isSelected is true, at 75% opacity.
        /// </summary>
        public virtual Path InitializePath (bool isSelected = false) {
            return new Path {
                Stroke = isSelected ? SelectedChartBrush : ChartBrush,
                Fill = isSelected ? SelectedChartBrush : ChartBrush,
                StrokeThickness = 1,
                Opacity = 0.75,
            };
        }

        /// <summary>
        /// With no data, this returns a styled path that has no geometry and leaves RecentPath
        /// untouched. Otherwise it starts at (0, TopMargin), draws a line to each plotted point
        /// with y flipped, drops to the baseline at the last X and returns to the origin. The
        /// figure is filled but not closed.
        /// </summary>
        public virtual Path DrawPath (ulong visibleTime, long relativeWidth, bool isSelected) {
            if (Data == null || !Data.HasData) {
                return InitializePath (isSelected);
            }

            var chartGeometry = new StreamGeometry();

            using (var geometryContext = chartGeometry.Open()) {
                geometryContext.BeginFigure(new Point(0, TopMargin), true, false);
                var maximumPercentageX = 0L;

                // visibleTime is in nanoseconds. It becomes seconds, and actualWidth becomes
                // pixels per second: for example, 2e9 ns over 1000 px is 2 s, giving 500 px/s.
                var timeDifference = visibleTime * 1e-9f;
                var actualWidth = relativeWidth / (float) timeDifference;

                foreach (var item in Data.ChartSeries [0].PlotLine (relativeWidth, DefaultHeight, actualWidth, !IsNonContinuous, Shrink)) {
                    geometryContext.LineTo(new Point(item.X, TopMargin - item.Y), true, true);

                    // Keeps the X of the last point, truncated to long, so the closing edge drops
                    // to the baseline there; with no points it stays at 0.
                    maximumPercentageX = (long) item.X;
                }

                geometryContext.LineTo(new Point(maximumPercentageX, TopMargin), true, true);
                geometryContext.LineTo(new Point(0, TopMargin), true, false);
            }

            // Freezing makes the geometry read-only, so WPF can share it and use it across
            // threads.
            chartGeometry.Freeze();
            IsDirty = false;

            var newPath = InitializePath (isSelected);
            newPath.Data = chartGeometry;
            RecentPath = newPath;

            return newPath;
        }

        public event EventHandler Updated;

        /// <summary>
        /// Updated is raised before IsDirty is set, so handlers still see the previous IsDirty
        /// value.
        /// </summary>
        public void Update(PlottingModel model) {
            Data = model;
            Updated?.Invoke (this, EventArgs.Empty);
            IsDirty = true;
        }

        /// <summary>
        /// Reset raises no Updated event and does not touch IsDirty.
        /// </summary>
        public virtual void Reset() {
            Data = new PlottingModel();
        }

        /// <summary>
        /// Multiplies before dividing so integer maths keeps precision: 500 ns of a 2000 ns window
        /// on 800 px gives 500 * 800 / 2000 = 200.
        /// </summary>
        protected static long FromNanosecondsToPixelX(long nanoseconds, long relativeWidth, long totalTime) {
            return nanoseconds * relativeWidth / totalTime;
        }

        /// <summary>
        /// Uses integer division, so fractions are dropped: height 50, value 33 and max 100 give
        /// 1650 / 100 = 16, and the result is TopMargin - 16.
        /// </summary>
        protected double RelativeHeightToPixelY(long value) {
            var valueInPixels = (DefaultHeight * value) / MaxValue;

            return TopMargin - valueInPixels;
        }

        /// <summary>
        /// Runs on the thread pool and reads Data at the moment the task runs. It gives an empty
        /// string when there is no data, otherwise the closest item's label, or null if there is no
        /// closest item.
        /// </summary>
        public Task<string> ValueAt(long timeStamp) {
            return Task.Run(() => {
                if (Data == null || !Data.HasData) {
                    return string.Empty;
                }

                var item = Data.ChartSeries [0].GetClosestValue (timeStamp);
                return item?.Label;
            });
        }

        public Path DrawDescriptionLabel() {
            return DrawCustomDescriptionLabel (Description);
        }

        /// <summary>
        /// The text becomes geometry so it can be returned as a Path, set in light Segoe UI at size
        /// 11. Its top-left corner sits at (LabelLeftMargin, LabelBottomMargin). With no Fill, only
        /// the thin outline is painted.
        /// </summary>
        public Path DrawCustomDescriptionLabel(string text) {
            var formattedText = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily ("Segoe UI"), FontStyles.Normal, FontWeights.Light, FontStretches.Normal), 11.0f,
                TextBrush);

            var textGeom = formattedText.BuildGeometry (new Point (LabelLeftMargin, LabelBottomMargin));

            var textPath = new Path {
                Stroke = TextBrush,
                StrokeThickness = .5f,
                Data = textGeom
            };

            return textPath;
        }
    }
}
