/*
 * Locates the SSH key pair and an encrypted passphrase file in a per-user local application data
 * folder, and hands out the passphrase as a SecureString. On the first request, when no passphrase
 * file exists, a new GUID string becomes the passphrase and is saved in encrypted form. Later
 * requests read that file back and decrypt it. Encryption uses Windows data protection scoped to
 * the current user with fixed extra entropy, then Base64, so only the same user account can
 * decrypt the file.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh {
	public class DefaultSshInformationProvider : ISshInformationProvider
	{
#pragma warning disable 169
        static readonly ITracer tracer = Tracer.Get<DefaultSshInformationProvider> ();
#pragma warning restore 169

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; the two calls must get the same
        /// bytes or decryption fails.
        /// </summary>
        static readonly byte [] entropy = Encoding.Unicode.GetBytes ("Xamarin Pass Phrase Entropy");

        public bool HasKeys ()
		{
			// Only the private key file is checked; the public key file is assumed to sit next to
			// it.
			return File.Exists (GetPrivateKeyFile ());
		}

		public bool HasSecuredKeys ()
		{
			return File.Exists (GetPasshPhraseFile ());
		}

		public string GetPublicKeyFile ()
		{
			return Path.Combine (GetLocalPath (), "id_rsa.pub");
		}

		public string GetPrivateKeyFile ()
		{
			return Path.Combine (GetLocalPath (), "id_rsa");
		}

		public async Task<SecureString> GetPassPhraseAsync ()
		{
			try {
				var fileName = GetPasshPhraseFile ();
				// A missing file means first use, so the new passphrase is saved and also returned
				// directly, without reading it back.
				if (!File.Exists (fileName)) {
					var unsecuredPassphrase = Guid.NewGuid ().ToString ();
					var securePassPhrase = unsecuredPassphrase.ToSecureString ();
					await SavePassPhraseAsync (securePassPhrase).ConfigureAwait (false);
					return securePassPhrase;
				}

				string encrypted = null;
				using (var reader = File.OpenText (fileName))
					encrypted = await reader.ReadToEndAsync ().ConfigureAwait (false);

				// Decrypt returns null for an empty file, so an empty passphrase file yields null
				// here, not an empty SecureString.
				var securedPassphrase = await Task.Run (() => Decrypt (encrypted)).ConfigureAwait (false);
				return securedPassphrase;
			} catch (Exception ex) {
				// Any failure in reading, Base64 decoding or unprotecting is logged and turned
				// into an empty SecureString, so callers never see an exception from this method.
				tracer.Error (ex, ex.Message);
				return new SecureString ();
			}
		}

		async Task SavePassPhraseAsync (SecureString passPhrase)
		{
			var encryptedPassPhrase = await Task.Run (() => Encrypt (passPhrase)).ConfigureAwait(false);

			// The folder may not exist yet on first run; CreateDirectory does nothing if it
			// already exists.
			Directory.CreateDirectory (GetLocalPath ());
			using (var stream = File.OpenWrite (GetPasshPhraseFile ()))
				using (var writer = new StreamWriter (stream))
					await writer.WriteAsync (encryptedPassPhrase).ConfigureAwait (false);
		}

		static string Encrypt (SecureString data)
		{
			// The bytes are UTF-16 (Encoding.Unicode), and Decrypt must decode with the same
			// encoding to get the text back.
			var unencrypted = Encoding.Unicode.GetBytes (data.ToUnsecureString ());

			var protectedData = ProtectedData.Protect (unencrypted, entropy, DataProtectionScope.CurrentUser);
			return Convert.ToBase64String (protectedData);
		}

		static SecureString Decrypt (string data)
		{
			if (string.IsNullOrEmpty (data))
				return null;

			var encrypted = Convert.FromBase64String (data);

			var decryptedData = ProtectedData.Unprotect (encrypted, entropy, DataProtectionScope.CurrentUser);
			var value = Encoding.Unicode.GetString (decryptedData);

			return value.ToSecureString ();
		}
		
		static string GetLocalPath ()
		{
			// Resolves to a fixed subfolder of the current user's LocalApplicationData, so each
			// Windows user gets separate keys and a separate passphrase.
			return Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "Xamarin", "MonoTouch");
		}

		static string GetPasshPhraseFile ()
		{
			return Path.Combine (GetLocalPath (), "passphrase.key");
		}
	}
}
