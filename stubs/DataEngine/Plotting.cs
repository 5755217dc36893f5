// Stand-in for the plotting model of the data engine (Xamarin.DataEngine), which is not in the tree: the
// charts of 011/019 draw the first series of a PlottingModel that the engine's queries fill. The engine is
// not rebuilt: nothing here fills a model, so a model has no series and the charts draw nothing; a series
// (IPlottingSeries) lays itself out as a line, bars or slices. Only the label layout of a pie, which the
// charts hand their own measuring to, is done here.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.DataEngine.Extensions;

namespace Xamarin.DataEngine.Plotting
{
    public class PlottingModel
    {
        public IList<IPlottingSeries> ChartSeries { get; } = new List<IPlottingSeries>();

        public bool HasData => ChartSeries.Count > 0;
    }

    public interface IPlottingSeries
    {
        double MaxYValue { get; }

        // The points of the line over a width in pixels, pixelsPerSecond along the timeline, values scaled to height.
        IEnumerable<PlottingPoint> PlotLine(long width, int height, float pixelsPerSecond, bool continuous, bool shrink);

        // The point nearest to a timestamp in nanoseconds, or null.
        PlottingPoint GetClosestValue(long timeStamp);

        IEnumerable<PlottingRectangle> PlotBar(double width, double height, bool horizontal, bool displayOutlineLabels, int outlineLabelSize, Action<int, int, string> drawOutlineLabel);

        // The slices of a pie around its centre, each with its centre as X and Y and its angles in degrees.
        IList<PlottingSlice> PlotSlices(double centerX, double centerY);
    }

    public class PlottingPoint
    {
        public float X { get; set; }

        public float Y { get; set; }

        public string Label { get; set; }
    }

    public class PlottingRectangle : PlottingPoint
    {
        public double Width { get; set; }

        public double Height { get; set; }
    }

    public class PlottingSlice : PlottingPoint
    {
        public string ID { get; set; }

        public float StartAngle { get; set; }

        public float EndAngle { get; set; }

        public float RelativeAngle => EndAngle - StartAngle;
    }

    public class PlottingLabel : PlottingPoint
    {
        public string ID { get; set; }

        public string LabelTrimmed { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public object Tag { get; set; }
    }

    public static class IPlottingSeriesExtensions
    {
        // One label a slice, outside the pie by displacement at the middle of the slice's angle; adjustSize
        // measures it, a label left of the centre ends there, and every label stays within width and height.
        public static IEnumerable<PlottingLabel> GenerateLabels(this IEnumerable<PlottingSlice> slices, float radius, float width, float height,
            Func<PlottingLabel, PlottingLabel> adjustSize, int displacement) =>
            slices.Select(slice =>
            {
                var angle = MathExtensions.DegreeToRadian(slice.StartAngle + slice.RelativeAngle / 2);
                var label = adjustSize(new PlottingLabel
                {
                    ID = slice.ID,
                    Label = slice.Label,
                    LabelTrimmed = slice.Label,
                    X = (float)(slice.X + (radius + displacement) * Math.Cos(angle)),
                    Y = (float)(slice.Y - (radius + displacement) * Math.Sin(angle)),
                });
                if (label.X < slice.X)
                    label.X -= (float)label.Width;
                label.X = (float)Math.Max(0, Math.Min(label.X, width - label.Width));
                label.Y = (float)Math.Max(0, Math.Min(label.Y, height - label.Height));
                return label;
            }).ToList();
    }
}

namespace Xamarin.DataEngine.Extensions
{
    public static class MathExtensions
    {
        public static double DegreeToRadian(double degrees) => degrees * Math.PI / 180;
    }
}
