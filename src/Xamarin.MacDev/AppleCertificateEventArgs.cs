/*
 * Wraps an AppleCertificate so events can hand the affected certificate to their handlers.
 */
using System;

namespace Xamarin.MacDev
{
	public class AppleCertificateEventArgs : EventArgs
	{
		public AppleCertificate Certificate { get; private set; }

		public AppleCertificateEventArgs (AppleCertificate certificate)
		{
			Certificate = certificate;
		}
	}
}
