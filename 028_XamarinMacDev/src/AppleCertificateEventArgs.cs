/*
 * Carries one certificate as an event's payload, set once at construction.
 */
using System;

namespace Xamarin.MacDev {
	public class AppleCertificateEventArgs : EventArgs {
		public AppleCertificateEventArgs (AppleCertificate certificate)
		{
			Certificate = certificate;
		}

		public AppleCertificate Certificate { get; private set; }
	}
}
