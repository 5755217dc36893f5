/*
 * Carries an AppleDevice as the payload of a device event.
 */
using System;

namespace Xamarin.MacDev
{
	public class AppleDeviceEventArgs : EventArgs
	{
		public AppleDevice Device { get; private set; }

		public AppleDeviceEventArgs (AppleDevice device)
		{
			Device = device;
		}
	}
}
