/*
 * The user's keychain as the MacDev files read it: its path and its signing identities (an Apple
 * certificate with its private key), over the Security framework.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Security;

namespace Xamarin.MacDev {
	public class AppleCodeSigningIdentity {
		public AppleCodeSigningIdentity (X509Certificate2 certificate, bool hasPrivateKey)
		{
			Certificate = certificate;
			HasPrivateKey = hasPrivateKey;
		}

		public X509Certificate2 Certificate { get; }
		public bool HasPrivateKey { get; }
		public string CommonName => Certificate.GetNameInfo (X509NameType.SimpleName, false);
	}

	public class Keychain {
		public static Keychain Default { get; } = new Keychain ();

		public string GetKeychainPath () => SecKeyChain.DefaultPath;

		public IList<AppleCodeSigningIdentity> GetAllSigningIdentities ()
		{
			SecStatusCode status;
			return SecKeyChain.QueryAsRecord (new SecRecord (SecKind.Identity), int.MaxValue, out status)
				.Select (r => X509CertificateLoader.LoadPkcs12 (r.ValueData.ToArray (), null))
				.Where (c => c.HasPrivateKey)
				.Select (c => new AppleCodeSigningIdentity (c, true))
				.ToList ();
		}
	}
}
