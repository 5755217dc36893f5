/*
 * Event arguments carrying one AppleApp, fixed when constructed.
 */
using System;

namespace Xamarin.MacDev {
	public class AppleAppEventArgs : EventArgs {
		public AppleApp App {
			get;
			private set;
		}

		public AppleAppEventArgs (AppleApp app)
		{
			App = app;
		}
	}
}
