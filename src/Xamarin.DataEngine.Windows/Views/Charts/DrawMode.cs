/*
 * Defines DrawMode with two values, Path and Label, numbered 0 and 1 in the order they are
 * declared.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Xamarin.DataEngine.Extensions;
using Xamarin.DataEngine.Plotting;

namespace Xamarin.DataEngine.Windows.Views.Charts
{
    public enum DrawMode
    {
        Path,
        Label,
    }
}
