/*
 * Event payload naming the certificate kind to create and its team, both fixed when the object is
 * constructed.
 */
using System;

namespace Xamarin.MacDev {
	public class AppleCreateCertEventArgs : EventArgs {
		public AppleCreateCertEventArgs (AppleCertificate.CertificateType certificateType, AppleTeam team)
		{
			CertificateType = certificateType;
			Team = team;
		}

		public AppleCertificate.CertificateType CertificateType { get; private set; }
		public AppleTeam Team { get; private set; }
	}
}
