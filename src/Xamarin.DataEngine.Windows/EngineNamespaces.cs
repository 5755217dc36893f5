// The data engine's shared chart views, which AreaChart names; none of their types is used here, and the
// engine is not in the tree.
namespace Xamarin.DataEngine.Views.Charts
{
}
