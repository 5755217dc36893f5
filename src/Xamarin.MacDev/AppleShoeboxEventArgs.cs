/*
 * Carries one shoebox as the payload of a change event.
 */
using System;

namespace Xamarin.MacDev
{
	public class AppleShoeboxEventArgs : EventArgs
	{
        public AppleShoeboxEventArgs (AppleShoebox shoebox)
		{
			Shoebox = shoebox;
        }

		public AppleShoebox Shoebox { get; private set; }
	}
}
