/*
 * Selects no corner, the left, the right, or both corners.
 */
namespace JalteDor.Windows.Controls
{
	public enum PositionEnum
	{
		NoCorner,
		LeftCorner,
		RightCorner,
		Both
	}
}
