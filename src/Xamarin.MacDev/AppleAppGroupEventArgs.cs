/*
 * Carries an app group as the payload of an event notification.
 */
using System;

namespace Xamarin.MacDev
{
	public class AppleAppGroupEventArgs : EventArgs
	{
		public AppleAppGroup AppGroup { get; private set; }

		public AppleAppGroupEventArgs (AppleAppGroup group)
		{
			AppGroup = group;
		}
	}
}
