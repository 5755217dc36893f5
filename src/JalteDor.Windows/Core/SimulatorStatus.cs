/*
 * Internal because it has no access modifier; Unknown is the zero default.
 */
namespace JalteDor.Windows.Core
{
	#region Using Directives

	using System;

	#endregion

	enum SimulatorStatus
	{
		Unknown,
		Started,
		BootFailure,
		TimeOut,
		Exception
	}
}
