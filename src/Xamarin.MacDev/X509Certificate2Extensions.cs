/*
 * Exports a certificate and its private key as PKCS#12 bytes. Both are converted to BouncyCastle
 * types, stored as one key entry under identityName with a one-certificate chain, and saved with
 * the password and a fresh SecureRandom.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Xamarin.MacDev {
	public static class X509Certificate2Extensions {
		public static byte [] ExportAsP12 (this X509Certificate2 @this, string password, string identityName)
		{
			if (!@this.HasPrivateKey)
				throw new ArgumentException ("Certificate you're trying to export as p12 has no private key");

			// Converts the .NET private key into a BouncyCastle key pair; only its private half is
			// stored.
			AsymmetricCipherKeyPair keyPair = DotNetUtilities.GetKeyPair (@this.PrivateKey);

			var store = new Pkcs12Store ();

			var x509CertificateEntries = new [] { new X509CertificateEntry (DotNetUtilities.FromX509Certificate (@this)) };

			store.SetKeyEntry (identityName, new AsymmetricKeyEntry (keyPair.Private), x509CertificateEntries);

			byte [] exportedPfx = null;

			using (var ms = new MemoryStream())
			{
				store.Save (ms, password.ToCharArray (), new SecureRandom ());
				exportedPfx = ms.ToArray ();
			}
			return exportedPfx;
		}
	}
}
