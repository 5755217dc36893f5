/*
 * Keeps the local RSA key pair and a per-user key passphrase under the local application data
 * folder, in Xamarin\MonoTouch. The passphrase is created on the first request as a new GUID
 * string. It is encrypted with Windows DPAPI for the current user together with a fixed entropy,
 * and stored as Base64 text in passphrase.key. Later requests read and decrypt that file.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Xamarin.Messaging.Ssh
{
    public class DefaultSshInformationProvider : ISshInformationProvider
    {
        /// <summary>
        /// Extra DPAPI entropy: data protected with it can only be unprotected by passing the same
        /// bytes again.
        /// </summary>
        private static readonly byte[] entropy = Encoding.Unicode.GetBytes("Xamarin Pass Phrase Entropy");

        public bool HasKeys()
        {
            return File.Exists(GetPrivateKeyFile());
        }

        /// <summary>
        /// Only the passphrase file is checked, so keys count as secured once a passphrase is
        /// stored, whatever the key files contain.
        /// </summary>
        public bool HasSecuredKeys()
        {
            return File.Exists(GetPasshPhraseFile());
        }

        public string GetPublicKeyFile()
        {
            return Path.Combine(GetLocalPath(), "id_rsa.pub");
        }

        public string GetPrivateKeyFile()
        {
            return Path.Combine(GetLocalPath(), "id_rsa");
        }

        public SecureString GetPassPhrase()
        {
            var passPhraseFile = GetPasshPhraseFile();
            if(!File.Exists(passPhraseFile))
            {
                // A new GUID string of 36 characters becomes the passphrase. It is saved before
                // returning, so the next call reads back the same value.
                var passPhrase = Guid.NewGuid().ToString();
                var secureString = passPhrase.ToSecureString();
                SavePassPhrase(secureString);

                return secureString;
            }

            var encryptedData = File.ReadAllText(passPhraseFile);

            return Decrypt(encryptedData);
        }

        public void SavePassPhrase(SecureString passPhrase)
        {
            var encryptedData = Encrypt(passPhrase);
            var passPhraseFile = GetPasshPhraseFile();
            // The folder may not exist yet on first use; CreateDirectory leaves an existing folder
            // untouched.
            Directory.CreateDirectory(GetLocalPath());
            File.WriteAllText(passPhraseFile, encryptedData);
        }

        private static string Encrypt(SecureString data)
        {
            var encryptedData = ProtectedData.Protect(Encoding.Unicode.GetBytes(data.ToUnsecureString()), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedData);
        }

        private static SecureString Decrypt(string encryptedData)
        {
            if(encryptedData == null)
                return null;

            try
            {
                var unprotectedData = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), entropy, DataProtectionScope.CurrentUser);
                var data = Encoding.Unicode.GetString(unprotectedData);
                return data.ToSecureString();
            }
            catch(Exception)
            {
                // Text that cannot be decoded or unprotected yields an empty passphrase rather
                // than an exception. Examples are damaged Base64 or a file written by another
                // Windows user.
                return new SecureString();
            }
        }

        private static string GetLocalPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Xamarin",
                "MonoTouch");
        }

        private static string GetPasshPhraseFile()
        {
            return Path.Combine(GetLocalPath(), "passphrase.key");
        }
    }
}
