/*
 * Event payload for a certificate creation request, carrying both the certificate type to create
 * and the team it belongs to.
 */
using System;

namespace Xamarin.MacDev
{
	public class AppleCreateCertEventArgs : EventArgs
	{
		public AppleCertificate.CertificateType CertificateType { get; private set; }
		public AppleTeam Team { get; private set; }
		public AppleCreateCertEventArgs (AppleCertificate.CertificateType certificateType, AppleTeam team)
		{
			CertificateType = certificateType;
			Team = team;
		}
	}
}
