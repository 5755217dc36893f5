/*
 * Two filter view kinds: the default one and an allocations filter.
 */
namespace JalteDor.Windows.Controls
{
	public enum FilterViewTypes
	{
		Default,
		AllocationsFilter
	}
}
