/*
 * Exposes an IFilterBox view model through a single read-only property.
 */
namespace JalteDor.Windows.Views.Common
{
	#region Using Directives

	using JalteDor.Windows.ViewModels;

	#endregion

	public interface IFilterBoxInstance
	{
		IFilterBox FilterBoxViewModelInstance { get; }
	}
}
