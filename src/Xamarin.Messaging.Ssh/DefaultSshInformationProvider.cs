/*
 * Keeps the client's SSH key pair paths and a passphrase for the private key under the user's
 * local application data folder, in Xamarin\MonoTouch. The passphrase is a new GUID string made on
 * first request. It is encrypted with Windows DPAPI for the current user, using fixed extra
 * entropy, and stored as base64 text. Later requests decrypt that file.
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
        /// Must be the same for Protect and Unprotect; changing it makes existing passphrase files
        /// undecryptable, so Decrypt would then return an empty passphrase.
        /// </summary>
        private static readonly byte[] entropy = Encoding.Unicode.GetBytes("Xamarin Pass Phrase Entropy");

        public bool HasKeys()
        {
            return File.Exists(GetPrivateKeyFile());
        }

        public bool HasSecuredKeys()
        {
            // Only the passphrase file is checked, not whether the key files were generated with
            // it.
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

        /// <summary>
        /// When no passphrase file exists, a fresh passphrase is created and saved before it is
        /// returned, so later calls return the same value.
        /// </summary>
        public SecureString GetPassPhrase()
        {
            var passphraseFile = GetPasshPhraseFile();
            if (!File.Exists(passphraseFile))
            {
                var passphrase = Guid.NewGuid().ToString();
                var passPhrase = passphrase.ToSecureString(); 
                SavePassPhrase(passPhrase);
                return passPhrase;
            }

            var protectedPassPhrase = File.ReadAllText(passphraseFile);
            return Decrypt(protectedPassPhrase);
        }

        public void SavePassPhrase(SecureString passPhrase)
        {
            var encrypted = Encrypt(passPhrase);
            var file = GetPasshPhraseFile();
            // Creates the folder if needed; nothing happens when it already exists.
            Directory.CreateDirectory(GetLocalPath());
            File.WriteAllText(file, encrypted);
        }

        private static string Encrypt(SecureString data)
        {
            var encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(data.ToUnsecureString()),
                entropy,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedData);
        }

        private static SecureString Decrypt(string encryptedData)
        {
            if (encryptedData == null)
            {
                return null;
            }

            try
            {
                var decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.CurrentUser);
                return Encoding.Unicode.GetString(decryptedData).ToSecureString();
            }
            catch (Exception)
            {
                // Any failure, such as a file written under another Windows user or bad base64,
                // gives an empty passphrase rather than an exception.
                return new SecureString();
            }
        }

        private static string GetLocalPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "Xamarin",
                    "MonoTouch");
        }

        private static string GetPasshPhraseFile()
        {
            return Path.Combine(GetLocalPath(), "passphrase.key");
        }
    }
}
