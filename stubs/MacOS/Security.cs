// Stand-in for the macOS Security framework's keychain (the macOS host is not rebuilt): the
// keychain is the folder ~/Library/Keychains/login.keychain-db, holding certificates as N.cer
// (DER) and signing identities as N.p12 (PKCS#12 without a password). Only the members that the
// MacDev files call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Foundation;

namespace Security {
	public enum SecKind {
		Certificate,
		Identity,
	}

	public enum SecStatusCode {
		Success = 0,
		ItemNotFound = -25300,
	}

	public class SecRecord {
		public SecRecord (SecKind kind)
		{
			Kind = kind;
		}

		public SecKind Kind { get; }
		public NSData ValueData { get; set; }
	}

	public static class SecKeyChain {
		public static string DefaultPath { get; } = Path.Combine (
			Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", "Keychains", "login.keychain-db");

		static string Extension (SecKind kind) => kind == SecKind.Identity ? ".p12" : ".cer";

		public static SecRecord[] QueryAsRecord (SecRecord query, int max, out SecStatusCode result)
		{
			var records = Directory.Exists (DefaultPath)
				? Directory.GetFiles (DefaultPath, "*" + Extension (query.Kind)).OrderBy (f => f, StringComparer.Ordinal)
					.Take (max).Select (f => new SecRecord (query.Kind) { ValueData = NSData.FromArray (File.ReadAllBytes (f)) }).ToArray ()
				: new SecRecord[0];
			result = records.Length > 0 ? SecStatusCode.Success : SecStatusCode.ItemNotFound;
			return records;
		}

		public static SecStatusCode Add (SecRecord record)
		{
			Directory.CreateDirectory (DefaultPath);
			var name = Path.Combine (DefaultPath, Guid.NewGuid ().ToString ("N") + Extension (record.Kind));
			File.WriteAllBytes (name, record.ValueData.ToArray ());
			return SecStatusCode.Success;
		}
	}

	public static class SecIdentity {
		/// <summary>Adds the certificate and the identity of the PKCS#12 data to the keychain, kept there without a password.</summary>
		public static void Import (byte[] data, string password)
		{
			using (var cert = X509CertificateLoader.LoadPkcs12 (data, password, X509KeyStorageFlags.Exportable)) {
				SecKeyChain.Add (new SecRecord (SecKind.Certificate) { ValueData = NSData.FromArray (cert.Export (X509ContentType.Cert)) });
				SecKeyChain.Add (new SecRecord (SecKind.Identity) { ValueData = NSData.FromArray (cert.Export (X509ContentType.Pkcs12)) });
			}
		}
	}
}
