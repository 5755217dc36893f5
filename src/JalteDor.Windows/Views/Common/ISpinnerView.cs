/*
 * Contract pairing a service type with calls that enter waiting and default states.
 */
namespace JalteDor.Windows.Views.Common
{
	#region Using Directives

	using System;

	#endregion

	public interface ISpinnerView
	{
		Type MainServiceType { get; }

		void WaitStatement();

		void DefaultStatement();
	}
}
