/*
 * Turns a PlottingModel into WPF area-chart and label shapes and reports when that model is
 * replaced. The protected constructor first runs the private one, which picks up themed brushes.
 * Update swaps the model, raises Updated and marks the chart dirty. DrawPath builds a frozen,
 * filled geometry from the first series and clears that flag. ValueAt looks up a label off the
 * calling thread.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Xamarin.DataEngine.Plotting;

namespace Xamarin.DataEngine.Windows.Views.Charts
{
	public abstract class BaseAreaChart
	{
		private const int LabelLeftMargin = 10;
		private readonly int LabelBottomMargin;

		protected PlottingModel Data { get; set; }
		public string Description { get; set; }
		public bool IsNonContinuous { get; }
		public bool Shrink { get; }
		public Path RecentPath { get; protected set; }

		protected int DefaultHeight;
		protected int TopMargin;

		/// <summary>
		/// Divisor for RelativeHeightToPixelY: the first series' largest Y, or 1 when there is no
		/// data or that maximum is zero.
		/// </summary>
		protected long MaxValue
		{
			get
			{
				if (!this.Data.HasData)
					return 1;

				var value = this.Data.ChartSeries?[0].MaxYValue;
				if (value == 0)
					return 1;

				return (long)value;
			}
		}

		/// <summary>
		/// Each read wraps Updated in a new observable, so every subscription attaches its own
		/// handler.
		/// </summary>
		internal IObservable<EventPattern<EventArgs>> UpdatedStream => Observable.FromEventPattern<EventArgs>(this, nameof(Updated));
		internal bool IsDirty { get; set; }

		public static BaseAreaChart Empty { get; set; }
		public object Tag { get; set; }
		public DrawMode Mode { get; set; }

		protected BaseAreaChart(int topMargin, int defaultHeight, bool isContinuous, bool shrink, string description) : this()
		{
			this.Data = new PlottingModel();

			if (topMargin <= this.DefaultHeight)
				throw new ApplicationException("topMargin cannot be smaller than DefaultHeight");

			this.TopMargin = topMargin;
			this.DefaultHeight = defaultHeight;
			this.IsNonContinuous = isContinuous;
			this.Shrink = shrink;
			this.Description = description;
			// With TopMargin 60 and DefaultHeight 40 this is 60 - 26.4 = 33.6, which rounds to 34.
			this.LabelBottomMargin = Convert.ToInt32(this.TopMargin - this.DefaultHeight * 0.66);
		}

		//Default colors

		private SolidColorBrush ChartBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#3f6359");
		private SolidColorBrush SelectedChartBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFB2D9FF");
		private SolidColorBrush TextBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#F1F1F1");

		private const string ChartBrushName = "ChartBrush";
		private const string SelectedChartBrushName = "SelectedChartBrush";
		private const string TextBrushName = "TextBrush";

		/// <summary>
		/// Any brush found under the three resource keys replaces its default, and
		/// Application.Current must exist because it is dereferenced here.
		/// </summary>
		private BaseAreaChart()
		{
			var selectedChartBrush = (SolidColorBrush)Application.Current.TryFindResource(SelectedChartBrushName);
			if (selectedChartBrush != null)
				SelectedChartBrush = selectedChartBrush;

			var chartBrush = (SolidColorBrush)Application.Current.TryFindResource(ChartBrushName);
			if (chartBrush != null)
				ChartBrush = chartBrush;

			var textBrush = (SolidColorBrush)Application.Current.TryFindResource(TextBrushName);
			if (textBrush != null)
				TextBrush = textBrush;
		}

		public virtual Path InitializePath(bool isSelected = false)
		{
			return new Path
			{
				Stroke = isSelected ? SelectedChartBrush : ChartBrush,
				Fill = isSelected ? SelectedChartBrush : ChartBrush,
				StrokeThickness = 1.0,
				Opacity = 0.75
			};
		}

		public virtual Path DrawPath(ulong visibleTime, long relativeWidth, bool isSelected)
		{
			if (Data == null || !Data.HasData)
				return InitializePath(isSelected);

			var geometry = new StreamGeometry();

			using (StreamGeometryContext geometryContext = geometry.Open())
			{
				// The figure starts on the baseline at the left edge, and points subtract their
				// value from TopMargin because screen Y grows downward.
				geometryContext.BeginFigure(new Point(0, TopMargin), true, false);

				long lastXValue = 0;

				// visibleTime is read as nanoseconds, so 2,000,000,000 is 2 s and a relativeWidth
				// of 800 plots at 400 pixels per second.
				float cycleInSeconds = visibleTime * 0.000000001f;

				foreach (var item in Data.ChartSeries[0].PlotLine(relativeWidth, DefaultHeight, relativeWidth / cycleInSeconds, !IsNonContinuous, this.Shrink))
				{
					geometryContext.LineTo(new Point(item.XValue, TopMargin - item.YValue), true, true);
					lastXValue = (long)item.XValue;
				}

				// Dropping to the baseline and going back to the origin encloses the area under
				// the line so the fill covers it.
				geometryContext.LineTo(new Point(lastXValue, TopMargin), true, true);
				geometryContext.LineTo(new Point(0.0, TopMargin), true, false);

				geometry.Freeze();

				this.IsDirty = false;
				var path = this.InitializePath(isSelected);
				path.Data = geometry;

				RecentPath = path;
				return path;
			}
		}

		#region Update

		public event EventHandler Updated;

		public void Update(PlottingModel model)
		{
			this.Data = model;
			// Handlers run before IsDirty is set, so they still see the previous flag value.
			this.Updated?.Invoke(this, EventArgs.Empty);
			this.IsDirty = true;
		}

		#endregion

		public virtual void Reset()
		{
			this.Data = new PlottingModel();
		}

		#region Helpers

		/// <summary>
		/// 500,000,000 ns of a 2,000,000,000 ns window that is 800 pixels wide gives 200, and a
		/// zero totalTime throws DivideByZeroException.
		/// </summary>
		protected static long FromNanosecondsToPixelX(long nanoseconds, long relativeWidth, long totalTime)
		{
			return (nanoseconds * relativeWidth) / totalTime;
		}

		/// <summary>
		/// Long division truncates, so DefaultHeight 40, value 50 and MaxValue 100 give 20, which
		/// puts Y at TopMargin - 20.
		/// </summary>
		protected double RelativeHeightToPixelY(long value)
		{
			var yValue = (DefaultHeight * value) / MaxValue;
			return TopMargin - yValue;
		}

		/// <summary>
		/// Runs on a pool thread and returns an empty string when there is no data, or null when no
		/// closest value exists.
		/// </summary>
		public Task<string> ValueAt(long timeStamp) =>
            Task.Run(() =>
            {
                if (Data == null || !Data.HasData)
                    return string.Empty;

                var p = this.Data.ChartSeries[0].GetClosestValue(timeStamp);
                return p?.Label;
            }

            );
		#endregion

		//Descriptions
		public Path DrawDescriptionLabel()
		{
			return this.DrawCustomDescriptionLabel(this.Description);
		}

		/// <summary>
		/// The text becomes outline geometry with its top-left at (10, LabelBottomMargin), drawn in
		/// 11-unit Segoe UI Light with a thin stroke and no fill.
		/// </summary>
		public Path DrawCustomDescriptionLabel(string text)
		{
			var ft = new FormattedText(text,
			                           CultureInfo.CurrentCulture,
			                           FlowDirection.LeftToRight,
			                           new Typeface(new FontFamily("Segoe UI"),
			                                        FontStyles.Normal,
			                                        FontWeights.Light,
			                                        FontStretches.Normal),
			                           11,
			                           TextBrush);
			//origin
			var geometry = ft.BuildGeometry(new Point(LabelLeftMargin, this.LabelBottomMargin));

			var labelPath = new Path
			{
				Stroke = TextBrush,
				StrokeThickness = 0.5,
				Data = geometry
			};

			return labelPath;
		}
	}
}
