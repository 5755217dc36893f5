/*
 * Multi-value converter that turns a set of timeline charts into one path each. It takes the
 * charts, a visible start time, a visible end time and a canvas width, and passes each chart's
 * DrawPath the visible span and the width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace JalteDor.Windows.Utilities {
	public class ChartsSource : IMultiValueConverter {
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
			if (values[0] == DependencyProperty.UnsetValue || values[1] == DependencyProperty.UnsetValue || values[2] == DependencyProperty.UnsetValue || values[3] == DependencyProperty.UnsetValue)
				return null;
			var charts = values[0] as IEnumerable<JalteDor.Windows.Controls.Chart.Chart>;
			// The span is the end minus the start; for example, a start of 1000 and an end of 4000
			// give 3000.
			var visibleTotalTime = (long)values[2] - (long)values[1];
			var canvasWidth = (double)values[3];
			// With a zero width, no charts or an empty span there is nothing to lay out, so the
			// binding gets null.
			if (canvasWidth == 0 || charts == null || visibleTotalTime == 0)
				return null;
			// Select is lazy, so DrawPath runs whenever the result is enumerated. The width is
			// truncated to a whole number.
			var paths = charts.Select (t => t.DrawPath (visibleTotalTime, (long)canvasWidth, false));
			return paths;
		}

		/// <summary>
		/// Only used one way; nothing is converted back.
		/// </summary>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
			return null;
		}
	}
}
