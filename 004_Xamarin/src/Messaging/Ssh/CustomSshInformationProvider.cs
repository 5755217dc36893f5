/*
 * Supplies SSH key information from fixed values given at construction: a private key file path,
 * an optional public key file path and an optional passphrase.
 */
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
    public class CustomSshInformationProvider : ISshInformationProvider
    {
        private readonly string privateKeyFile;
        private readonly string publicKeyFile;
        private readonly SecureString passPhrase;

        public CustomSshInformationProvider(string privateKeyFile) : this(privateKeyFile, (SecureString)null)
        {
        }

        public CustomSshInformationProvider(string privateKeyFile, SecureString passPhrase) : this(privateKeyFile, null, passPhrase)
        {
        }

        public CustomSshInformationProvider(string privateKeyFile, string publicKeyFile, SecureString passPhrase)
        {
            this.privateKeyFile = privateKeyFile;
            this.publicKeyFile = publicKeyFile;
            this.passPhrase = passPhrase;
        }

        /// <summary>
        /// Only checks that the private key file exists on disk; a null path makes File.Exists
        /// return false.
        /// </summary>
        public bool HasKeys()
        {
            return File.Exists(GetPrivateKeyFile());
        }

        /// <summary>
        /// True whenever a passphrase object was given, even an empty one.
        /// </summary>
        public bool HasSecuredKeys()
        {
			return passPhrase != null;
        }

        public string GetPublicKeyFile()
        {
            return publicKeyFile;
        }

        public string GetPrivateKeyFile()
        {
            return privateKeyFile;
        }

        /// <summary>
        /// Returns the stored SecureString instance itself, possibly null, as an already completed
        /// task.
        /// </summary>
        public Task<SecureString> GetPassPhraseAsync()
        {
            return Task.FromResult(this.passPhrase);
        }
    }
}
