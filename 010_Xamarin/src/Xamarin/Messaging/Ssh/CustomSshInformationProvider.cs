/*
 * Supplies SSH key details from values fixed at construction: a private key path, an optional
 * public key path and an optional passphrase. The shorter constructors chain to the three-argument
 * one and fill the missing public key path and passphrase with null. The query methods only report
 * these stored values, except HasKeys, which checks the local file system.
 */
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// SSH key information provider allows to provide custom ssh key files information, public and private key, and its passphrase.
    /// </summary>
    public class CustomSshInformationProvider : ISshInformationProvider
    {
        private readonly string privateKeyFile;
        private readonly string publicKeyFile;
        /// <summary>
        /// Null means no passphrase; the provider holds the caller's SecureString reference rather
        /// than a copy.
        /// </summary>
        private readonly SecureString passPhrase;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomSshInformationProvider"/> class.
        /// </summary>
        /// <param name="privateKeyFile">Private key file.</param>
        public CustomSshInformationProvider(string privateKeyFile)
            : this(privateKeyFile, (SecureString)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomSshInformationProvider"/> class.
        /// </summary>
        /// <param name="privateKeyFile">Private key file.</param>
        /// <param name="passPhrase">Passphrase for key file.</param>
        public CustomSshInformationProvider(string privateKeyFile, SecureString passPhrase)
            : this(privateKeyFile, null, passPhrase)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomSshInformationProvider"/> class.
        /// </summary>
        /// <param name="privateKeyFile">Private key file.</param>
        /// <param name="publicKeyFile">Public key file.</param>
        public CustomSshInformationProvider(string privateKeyFile, string publicKeyFile, SecureString passPhrase)
        {
            this.privateKeyFile = privateKeyFile;
            this.publicKeyFile = publicKeyFile;
            this.passPhrase = passPhrase;
        }

        /// <summary>
        /// Determines whether this instance has ssh keys.
        /// </summary>
        /// <returns><c>true</c> if this instance has keys; otherwise, <c>false</c>.</returns>
        public bool HasKeys()
        {
            // Only the private key path is checked, and File.Exists returns false for a null or
            // missing path, so a provider without a private key file reports no keys.
            string userPrivateKeyPath = this.GetPrivateKeyFile();
            return File.Exists(userPrivateKeyPath);
        }

        /// <summary>
        /// Determines whether private key file has passhprase.
        /// </summary>
        /// <returns><c>true</c> if private key has passphrase; otherwise, <c>false</c>.</returns>
        public bool HasSecuredKeys()
        {
            // Decided by whether a passphrase was supplied, not by inspecting the key file.
            return this.passPhrase != null;
        }

        /// <summary>
        /// Gets the public key file.
        /// </summary>
        /// <returns>The public key file.</returns>
        public string GetPublicKeyFile()
        {
            // Null when a constructor without a public key path was used.
            return this.publicKeyFile;
        }

        /// <summary>
        /// Gets the private key file.
        /// </summary>
        /// <returns>The private key file.</returns>
        public string GetPrivateKeyFile()
        {
            return this.privateKeyFile;
        }

        /// <summary>
        /// Gets the passphrase provided for private key file (<see cref="SecureString"/>).
        /// </summary>
        /// <returns>The passphrase task result.</returns>
        public Task<SecureString> GetPassPhraseAsync()
        {
            // Returns an already-completed task whose result may be null when no passphrase was
            // given.
            return Task.FromResult(this.passPhrase);
        }
    }
}
