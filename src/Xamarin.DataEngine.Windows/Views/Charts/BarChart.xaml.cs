/*
 * WPF user control that draws a bar chart onto its MainLayout canvas. Changes to Model,
 * Orientation or DisplayOutlineLabels, and any size change, call Draw. Draw clears the canvas and
 * asks the model's first series to lay out rectangles for the current size. For each bar it adds a
 * translucent rectangle and a small label. Outline labels come back through a callback handed to
 * PlotBar and land on the same canvas. Bar fill comes from the ColorSelector converter, or from a
 * light default brush when none is set.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Xamarin.DataEngine.Plotting;
using IPlottingSeriesExtensions = Xamarin.DataEngine.Plotting.IPlottingSeriesExtensions;

namespace Xamarin.DataEngine.Windows.Views.Charts {
    /// <summary>
    /// Interaction logic for BarChart.xaml.
    /// </summary>
    public partial class BarChart {
        #region Public Properties

        /// <summary>
        /// Registered without a change callback, so setting a new selector does not redraw by
        /// itself; it is used at the next Draw.
        /// </summary>
        public static readonly DependencyProperty ColorSelectorDependencyProperty
            = DependencyProperty.Register ("ColorSelector", typeof(IValueConverter), typeof(BarChart), new FrameworkPropertyMetadata());
        
        public IValueConverter ColorSelector {
            get { return (IValueConverter)GetValue(ColorSelectorDependencyProperty); }
            set { SetValue(ColorSelectorDependencyProperty, value); }
        }

        /// <summary>
        /// Defaults to true and is forwarded to PlotBar; changing it redraws through
        /// OnItemsChanged.
        /// </summary>
        public static readonly DependencyProperty DisplayOutlineLabelsDependencyProperty
            = DependencyProperty.Register("DisplayOutlineLabels", typeof(bool), typeof(BarChart), new FrameworkPropertyMetadata(true, OnItemsChanged));
        
        public bool DisplayOutlineLabels {
            get { return (bool)GetValue(DisplayOutlineLabelsDependencyProperty); }
            set { SetValue (DisplayOutlineLabelsDependencyProperty, value); }
        }

        /// <summary>
        /// Defaults to Horizontal; Draw passes it to PlotBar only as a true/false horizontal flag.
        /// </summary>
        public static readonly DependencyProperty OrientationDependencyProperty
            = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(BarChart), new FrameworkPropertyMetadata(Orientation.Horizontal, OnItemsChanged));
        
        public Orientation Orientation {
            get { return (Orientation)GetValue(OrientationDependencyProperty); }
            set { SetValue (OrientationDependencyProperty, value); }
        }

        public static readonly DependencyProperty ModelDependencyProperty
            = DependencyProperty.Register ("Model", typeof(PlottingModel), typeof(BarChart), new FrameworkPropertyMetadata(null, OnItemsChanged));
        
        public PlottingModel Model {
            get { return (PlottingModel)GetValue(ModelDependencyProperty); }
            set { SetValue(ModelDependencyProperty, value); }
        }

        /// <summary>
        /// Shared change callback for Model, Orientation and DisplayOutlineLabels; it rebuilds the
        /// whole canvas for the chart whose property changed.
        /// </summary>
        static void OnItemsChanged (DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is BarChart chart) {
                chart.Draw();
            }
        }

        /// <summary>
        /// Bars are laid out from ActualWidth and ActualHeight, so every resize must rebuild them.
        /// </summary>
        protected override void OnRenderSizeChanged (SizeChangedInfo sizeInfo) {
            base.OnRenderSizeChanged (sizeInfo);
            Draw();
        }

        /// <summary>
        /// Builds a new brush from the hex string on each access rather than caching one.
        /// </summary>
        public Brush DefaultBrush {
            get {
                return
                    (Brush)
                    new BrushConverter ().ConvertFrom ("#F1F1F1");
            }
        }

        #endregion

        #region Constructors
        public BarChart() {
            InitializeComponent();
        }
        #endregion

        #region Private Methods

        void Draw() {
            // Skips drawing until a model is set and layout has given the control a width; before
            // the first measure, ActualWidth is 0.
            if (Model == null || ActualWidth < 1) {
                return;
            }

            // Draw rebuilds everything, so the previous shapes and labels are removed first to
            // avoid stacking duplicates.
            MainLayout.Children.Clear();

            // Only the first series is plotted. DrawOutlineLabel is passed as the label callback,
            // so any outline text it produces is added to MainLayout alongside the bars.
            foreach (PlottingRectangle rectangle in Model.ChartSeries[0].PlotBar (ActualWidth, ActualHeight, Orientation == Orientation.Horizontal, DisplayOutlineLabels, 12, DrawOutlineLabel)) {
                Rectangle r = new Rectangle {
                    Width = rectangle.Width,
                    Height = rectangle.Height,
                    Opacity = 0.25,
                    Stroke = BorderBrush,
                    Fill = FillRectangle (rectangle)
                };

                // Position and label are read through the PlottingPoint view of the rectangle; the
                // size comes from the rectangle itself.
                Canvas.SetLeft (r, ((PlottingPoint) rectangle).X);
                Canvas.SetTop (r, ((PlottingPoint) rectangle).Y);
                MainLayout.Children.Add (r);

                // The bar label is inset 8 px from the bar's top-left corner. It is dimmer and
                // smaller (opacity 0.6, size 10) than outline labels (0.8, 11).
                DrawString ((int) ((PlottingPoint) rectangle).X + 8, (int) ((PlottingPoint) rectangle).Y + 8, ((PlottingPoint) rectangle).Label, 0.6, 10);
            }
        }

        /// <summary>
        /// Without a selector, every bar gets DefaultBrush. Otherwise the converter receives the
        /// PlottingRectangle itself, and its result is cast to Brush, so it must return a Brush or
        /// null.
        /// </summary>
        Brush FillRectangle(PlottingRectangle rect) {
            if (ColorSelector == null) {
                return DefaultBrush;
            }

            return (Brush)ColorSelector.Convert (rect, typeof(Brush), null, CultureInfo.CurrentUICulture);
        }

        void DrawOutlineLabel(int x, int y, string label) {
            DrawString(x, y, label, 0.8, 11);
        }

        /// <summary>
        /// Looks up TextBrush with FindResource, which throws if the key cannot be found. The
        /// layout transform scales Y by -1, mirroring the text vertically.
        /// </summary>
        void DrawString(int x, int y, string label, double opacity, int fontSize) {
            TextBlock textBlock = new TextBlock {
                Foreground = (Brush)FindResource ("TextBrush"),
                Text = label,
                FontSize = fontSize,
                LayoutTransform = new ScaleTransform (1, -1, 0.5, 0.5),
                Opacity = opacity
            };

            Canvas.SetLeft (textBlock, x);
            Canvas.SetTop (textBlock, y);
            MainLayout.Children.Add (textBlock);
        }
        #endregion
    }
}
