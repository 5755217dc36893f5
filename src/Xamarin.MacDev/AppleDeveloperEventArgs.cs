/*
 * Carries an AppleDeveloper as the payload of a developer-related event.
 */
using System;

namespace Xamarin.MacDev
{
	public class AppleDeveloperEventArgs : EventArgs
	{
		public AppleDeveloper Developer { get; private set; }

		public AppleDeveloperEventArgs (AppleDeveloper developer)
		{
			Developer = developer;
		}
	}
}
