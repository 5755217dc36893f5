/*
 * Contract for a view model whose filter box can be shown or hidden.
 */
namespace JalteDor.Windows.ViewModels
{
	public interface IFilterBox
	{
		bool FilterBoxVisible { get; set; }
	}
}
