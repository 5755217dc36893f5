/*
 * Declares DrawMode, a two-value choice between drawing paths and drawing labels.
 */
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Xamarin.DataEngine.Entities;
using Xamarin.DataEngine.Helpers;
using Xamarin.DataEngine.Managers;
using Xamarin.DataEngine.QueryManager.DataService;
using Xamarin.DataEngine.QueryManager.Enumerations;
using Xamarin.DataEngine.Views;
using Xamarin.DataEngine.Windows.Components.Charts;

namespace Xamarin.DataEngine.Windows.Views.Charts
{
    /// <summary>
    /// Path is declared first, so it is the value 0 and is the default for any DrawMode field left
    /// unset.
    /// </summary>
    public enum DrawMode { Path, Label }
}
