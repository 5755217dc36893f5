/*
 * Declares the handler signature for events that carry TargetEventArgs.
 */
namespace JalteDor.Windows
{
	#region Using Directives

	using JalteDor.Windows.Views;

	#endregion

	public delegate void TargetEventHandler(object sender, TargetEventArgs e);
}
