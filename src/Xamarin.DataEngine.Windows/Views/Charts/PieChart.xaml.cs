/*
 * Draws the first series of the bound model as a pie or donut chart. Each drawing pass runs only
 * when a model is set and the control is at least 60 pixels each way. A pass clears both canvases
 * and asks the series for slice geometry around the control centre. It then adds one coloured Path
 * per slice and places the measured labels on the second canvas. Setting Model or resizing the
 * control starts a pass. A click on a slice that is not selected raises SelectedChanged, stores
 * its ID and redraws, which pushes that slice outward and bolds its label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Xamarin.DataEngine.Extensions;
using Xamarin.DataEngine.Plotting;
using static Xamarin.DataEngine.Plotting.IPlottingSeriesExtensions;

namespace Xamarin.DataEngine.Windows.Views.Charts
{
	/// <summary>
	/// Lógica interna para PieChart.xaml
	/// </summary>
	public partial class PieChart
    {
        /// <summary>
        /// Subtracted from half the smaller side to give the outer radius, and passed on as the
        /// label offset; a 400 by 300 control gets a radius of 150 - 30 = 120.
        /// </summary>
        private const int RelativeDisplacement = 30;
        private bool EnableDebugMode = false;
	    /// <summary>
	    /// Recomputed on each drawing pass; AddSlice declares its own local centre taken from the
	    /// slice.
	    /// </summary>
	    private Point center;

		public static readonly DependencyProperty ModelDependencyProperty = DependencyProperty.Register(
			"Model",
			typeof(PlottingModel),
			typeof(PieChart),
			new FrameworkPropertyMetadata(null, OnItemsChanged));

	    public PlottingModel Model
		{
		    get { return (PlottingModel)GetValue(ModelDependencyProperty); }
		    set { SetValue(ModelDependencyProperty, value); }
		}

	    /// <summary>
	    /// Runs when Model changes. If no palette is set, it adds ten greys, from 200,200,200 (a =
	    /// 0) down to 191,191,191 (a = 9), and then redraws.
	    /// </summary>
	    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	    {
	        if (d is PieChart painter)
	        {
	            if (painter.ColorPalette == null)
	            {
	                painter.ColorPalette = new List<Color>();
	                for (byte a = 0; a < 10; a++)
	                    painter.ColorPalette.Add(Color.FromRgb(Convert.ToByte(200 - a), Convert.ToByte(200 - a), Convert.ToByte(200 - a)));
                }

                painter.Draw();
	        }
	    }

	    public DataTemplate ToolTipTemplate
	    {
	        get { return (DataTemplate)GetValue(ToolTipTemplateDependencyProperty); }
	        set { SetValue(ToolTipTemplateDependencyProperty, value); }
	    }

		public IList<Color> ColorPalette
	    {
	        get { return (IList<Color>)GetValue(ColorPaletteDependencyProperty); }
	        set { SetValue(ColorPaletteDependencyProperty, value); }
	    }

		/// <summary>
		/// Redraws so that the radius and the centre follow the new size.
		/// </summary>
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);

			Draw();
		}

        /// <summary>
        /// A plain property, so changing it does not redraw; the donut's inner edge is at half the
        /// radius.
        /// </summary>
        public bool IsDonut { get; set; } = true;

        /// <summary>
        /// The argument is the clicked slice's ID; it is raised before the selection is stored and
        /// before the redraw.
        /// </summary>
        public event EventHandler<string> SelectedChanged;

	    /// <summary>
	    /// Empty until the first click; each drawing pass compares slice and label IDs with it to
	    /// offset the slice and bold the label.
	    /// </summary>
	    private string sliceSelected = string.Empty;
	    private string sliceOver = string.Empty;
	    /// <summary>
	    /// Holds the three mouse subscriptions made for each slice; it is cleared at the start of
	    /// every pass, so handlers of discarded paths are released.
	    /// </summary>
	    protected readonly CompositeDisposable MouseDisposables = new CompositeDisposable();

		public static readonly DependencyProperty ToolTipTemplateDependencyProperty =
			DependencyProperty.Register(
				"ToolTipTemplate",
				typeof(DataTemplate),
				typeof(PieChart),
				new FrameworkPropertyMetadata(null));

		public static readonly DependencyProperty ColorPaletteDependencyProperty =
			DependencyProperty.Register(
				"ColorPalette",
				typeof(IList<Color>),
				typeof(PieChart),
				new FrameworkPropertyMetadata(null));

		public PieChart()
		{
			InitializeComponent();
		}

        private void Draw()
	    {
            // The 60 pixel floor keeps the radius at zero or above: 60 / 2 - 30 = 0.
            if (Model == null || this.ActualWidth < 60 || this.ActualHeight < 60)
	            return;

            center = new Point(ActualWidth / 2, ActualHeight / 2);
	        var radius = (float)(Math.Min(ActualHeight, ActualWidth) / 2) - RelativeDisplacement;

	        byte palleteIndex = 0;
			MouseDisposables.Clear();
			MainLayout.Children.Clear();
			LabelsLayout.Children.Clear();

			// Only the first series is plotted; each slice's X and Y come back as its centre.
			var slices = Model.ChartSeries[0].PlotSlices(center.X, center.Y);
            foreach (var pieSlice in slices)
            {
                // Colours are taken from the palette in slice order, starting again from the first entry when the slices outnumber them.
                AddSlice(pieSlice, radius, pieSlice.ID == sliceSelected, ColorPalette[palleteIndex % ColorPalette.Count]);

                palleteIndex++;
            }

			// AdjustSize is handed to the label generator so that each label is measured before it
			// is placed.
			IEnumerable<PlottingLabel> labels = slices.GenerateLabels(radius, (float)ActualWidth, (float)ActualHeight, AdjustSize, RelativeDisplacement);
            foreach (var plottingLabel in labels)
            {
				AddLabel(plottingLabel, plottingLabel.ID == sliceSelected);
            }
        }

	    /// <summary>
	    /// Builds the TextBlock with the same font settings that FormattedText measures, stores the
	    /// width and height on the label, and keeps the TextBlock in Tag for AddLabel.
	    /// </summary>
	    private PlottingLabel AdjustSize(PlottingLabel plottingLabel)
	    {
            var tb = new TextBlock()
            {
                Foreground = (Brush)FindResource("TextBrush"),
                Text = plottingLabel.LabelTrimmed,
                FontSize = 11,
                LayoutTransform = new ScaleTransform(1, -1, .5, .5),
                Opacity = 1,
            };

		    var oFormatted = new FormattedText(tb.Text, System.Globalization.CultureInfo.CurrentUICulture,
			    FlowDirection.LeftToRight, new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, new SolidColorBrush(Colors.White));

            plottingLabel.Width = oFormatted.Width;
            plottingLabel.Height = oFormatted.Height;
		    plottingLabel.Tag = tb;
		    return plottingLabel;
	    }

	    private void AddLabel(PlottingLabel plottingLabel, bool isSelected = false)
	    {
            // Labels whose Tag is not a TextBlock are not shown.
            if(!(plottingLabel.Tag is TextBlock tb))
                return;

            if (isSelected)
                tb.FontWeight = FontWeights.Bold;

            var position = new Point(plottingLabel.X, plottingLabel.Y);

            Canvas.SetLeft(tb, plottingLabel.X);
            Canvas.SetTop(tb, plottingLabel.Y);

			LabelsLayout.Children.Add(tb);
        }

        /// <summary>
        /// Angles are in degrees; y is subtracted, so with screen y pointing down, angles grow
        /// counterclockwise on screen.
        /// </summary>
        public void AddSlice(PlottingSlice plottingSlice, float radius, bool isSelected, Color color)
        {
            var center = new Point(plottingSlice.X, plottingSlice.Y);

            if (isSelected)
	        {
                // Moves the centre 10 pixels along the slice's middle angle; with start 0 and
                // relative 90 the middle is 45 degrees, giving an offset of (+7.07, -7.07), up and
                // to the right.
                double newCenterX = 10 * Math.Cos(MathExtensions.DegreeToRadian(plottingSlice.StartAngle) + MathExtensions.DegreeToRadian(plottingSlice.RelativeAngle) / 2.0 ) + plottingSlice.X;
                double newCenterY = (-10) * Math.Sin(MathExtensions.DegreeToRadian(plottingSlice.StartAngle) + MathExtensions.DegreeToRadian(plottingSlice.RelativeAngle) / 2.0 ) + plottingSlice.Y;

                center = new Point(newCenterX, newCenterY);
            }

            var start = MathExtensions.DegreeToRadian(plottingSlice.StartAngle);
			var end = MathExtensions.DegreeToRadian(plottingSlice.EndAngle);

            // Swapping makes delta non-negative, which the large-arc test depends on.
            if (end < start)
            {
                double s = end;
                end = start;
                start = s;
            }

            var delta = end - start;
            
            var pg = new PathGeometry();
            var pf = new PathFigure { IsClosed = true };

			// A donut figure starts on the inner circle at the start angle; a pie figure starts at
			// the centre.
			if (IsDonut)
            {
				pf.StartPoint = new Point(center.X + (radius / 2) * Math.Cos(start), center.Y - (radius / 2) * Math.Sin(start));
			}
			else
			{
			    pf.StartPoint = center;
			}

			var lineSegment = new LineSegment();
            // A slice of 180 degrees or more must take the long way round; a counterclockwise
            // sweep runs from the start angle to the end angle.
            var externalArc = new ArcSegment
            {
                IsLargeArc = delta >= Math.PI,
                SweepDirection = SweepDirection.Counterclockwise
            };

			pf.Segments.Add(lineSegment);

			pf.Segments.Add(externalArc);

			lineSegment.Point = new Point(center.X + radius * Math.Cos(start), center.Y - radius * Math.Sin(start));

			externalArc.Point = new Point(center.X + radius * Math.Cos(end), center.Y - radius * Math.Sin(end));
			externalArc.Size = new Size(radius, radius);

			// The donut figure goes inward to the inner circle at the end angle, then sweeps
			// clockwise back to the start, and IsClosed closes it.
			if (IsDonut)
			{
				var lineSegment2 = new LineSegment();
				var internalArc = new ArcSegment
				{
					IsLargeArc = delta >= Math.PI,
					SweepDirection = SweepDirection.Clockwise
				};

				pf.Segments.Add(lineSegment2);

				pf.Segments.Add(internalArc);

				lineSegment2.Point = new Point(center.X + (radius / 2) * Math.Cos(end), center.Y - (radius / 2) * Math.Sin(end));

				internalArc.Point = new Point(center.X + (radius / 2) * Math.Cos(start), center.Y - (radius / 2) * Math.Sin(start));
				internalArc.Size = new Size(radius / 2, radius / 2);
			}

			pg.Figures.Add(pf);

            // Tag carries the slice so the click handler can recover it from the sender; slices
            // that are not selected start at 0.75 opacity.
            var path = new Path
	                   {
		                   Stroke = new SolidColorBrush(Colors.Black),
		                   Fill = new SolidColorBrush(color),
		                   StrokeThickness = 0.25,
		                   Opacity = isSelected ? 1 : 0.75,
		                   Data = pg,
		                   Tag = plottingSlice,
		                   Margin = new Thickness(0.3)
	                   };

			// The template is loaded fresh for each slice, with the slice as its data context.
			if (ToolTipTemplate != null)
			{
				var objectContent = ToolTipTemplate.LoadContent() as FrameworkElement;
				objectContent.DataContext = plottingSlice;
				var contentControl = new ContentControl
				{
					Content = objectContent
                };
				path.ToolTip = contentControl;
			}

            MainLayout.Children.Add(path);

		    // Clicks on the slice that is already selected are skipped. Any other click reports,
		    // stores and redraws, and the redraw clears MouseDisposables, which disposes this
		    // subscription.
		    Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(
		            h => (s, ea) => h(s, ea),
		            h => path.PreviewMouseLeftButtonUp += h,
		            h => path.PreviewMouseLeftButtonUp -= h)
		        .Select(s => (PlottingSlice)(s.Sender as Path).Tag)
		        .SkipWhile(o => o.ID == sliceSelected)
		        .Subscribe(o =>
		                   {
		                       SelectedChanged?.Invoke(this, o.ID);
		                       sliceSelected = o.ID;
		                       Draw();
		                   })
		        .DisposeWith(MouseDisposables);

		    // Hovering raises the slice to full opacity.
		    Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(
		            h => (s, ea) => h(s, ea),
		            h => path.MouseEnter += h,
		            h => path.MouseEnter -= h)
		        .Select(s => s.Sender as Path)
		        .Subscribe(p => p.Opacity = 1)
		        .DisposeWith(MouseDisposables);

		    // Leaving sets the opacity to 0.75, whether or not the slice is selected.
		    Observable.FromEventPattern<MouseEventHandler, MouseEventArgs>(
		            h => (s, ea) => h(s, ea),
		            h => path.MouseLeave += h,
		            h => path.MouseLeave -= h)
		        .Select(s => s.Sender as Path)
		        .Subscribe(p => p.Opacity = 0.75)
		        .DisposeWith(MouseDisposables);

			Panel.SetZIndex(path, 0);
        }
    }
}
