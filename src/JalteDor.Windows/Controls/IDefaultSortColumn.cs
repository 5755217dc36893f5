/*
 * Lets a column, such as the tree grid column, be marked for default sorting.
 */
namespace JalteDor.Windows.Controls
{
	public interface IDefaultSortColumn
	{
		bool IsDefaultSortColumn { get; set; }
	}
}
