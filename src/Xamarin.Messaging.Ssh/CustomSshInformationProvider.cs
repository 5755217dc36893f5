/*
 * Holds a private key path, an optional public key path and an optional passphrase given at
 * construction, and hands them back unchanged through the provider interface. The one- and
 * two-argument constructors chain into the three-argument one, passing null for whatever is not
 * supplied. Nothing here reads or parses key contents. The only disk access is the existence check
 * on the private key path, and saving a passphrase does nothing unless a subclass overrides it.
 */
using System.IO;
using System.Security;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// A custom implementation of the ISshInformationProvider that takes the provided key file path as the single source of truth.
	/// This allows the consumer to override the provider settings with their own implementation
	/// </summary>
	public class CustomSshInformationProvider : ISshInformationProvider
	{
        /// <summary>
        /// Set once in the constructor and never changed. It may be null or empty, in which case
        /// HasKeys reports false because File.Exists returns false for those values.
        /// </summary>
        readonly string privateKeyFile;
        /// <summary>
        /// Null whenever one of the two shorter constructors is used.
        /// </summary>
        readonly string publicKeyFile;
        /// <summary>
        /// Null means the key is unprotected; HasSecuredKeys and MessagingAuthenticationMethod both
        /// branch on this null check.
        /// </summary>
        readonly SecureString passPhrase;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Ssh.CustomSshInformationProvider"/> class.
		/// </summary>
		/// <param name="privateKeyFile">Private key file path.</param>
        public CustomSshInformationProvider (string privateKeyFile)
            : this (privateKeyFile, null)
        {
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Ssh.CustomSshInformationProvider"/> class.
		/// </summary>
		/// <param name="privateKeyFile">Private key file path.</param>
		/// <param name="passPhrase">Pass phrase.</param>
        public CustomSshInformationProvider (string privateKeyFile, SecureString passPhrase)
            : this (privateKeyFile, null, passPhrase)
        {
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Xamarin.Messaging.Ssh.CustomSshInformationProvider"/> class.
		/// </summary>
		/// <param name="privateKeyFile">Private key file path.</param>
		/// <param name="publicKeyFile">Public key file path.</param>
		/// <param name="passPhrase">Pass phrase.</param>
        public CustomSshInformationProvider (string privateKeyFile, string publicKeyFile, SecureString passPhrase)
        {
            this.privateKeyFile = privateKeyFile;
            this.publicKeyFile = publicKeyFile;
            this.passPhrase = passPhrase;
        }

		/// <summary>
		/// Validates that the private key file exists on disk.
		/// </summary>
		/// <returns><c>true</c>, if private key file exists, <c>false</c> otherwise.</returns>
        public bool HasKeys ()
        {
            // Checks the disk on every call, so the answer changes if the file is created or
            // deleted after construction.
            return File.Exists (GetPrivateKeyFile ());
        }

		/// <summary>
		/// Validates whether the passphrase is set.
		/// </summary>
		/// <returns><c>true</c>, if keys are secured (passphrase is set), <c>false</c> otherwise.</returns>
        public bool HasSecuredKeys ()
        {
            // An empty SecureString still counts as secured; only null does not.
            return passPhrase != null;
        }

		/// <summary>
		/// Gets the public key file.
		/// </summary>
		/// <returns>The public key file.</returns>
        public string GetPublicKeyFile ()
        {
            return publicKeyFile;
        }

		/// <summary>
		/// Gets the private key file.
		/// </summary>
		/// <returns>The private key file.</returns>
        public string GetPrivateKeyFile ()
        {
            return privateKeyFile;
        }

		/// <summary>
		/// Gets the passphrase which protects the private key content.
		/// </summary>
		/// <returns>The passphrase.</returns>
        public SecureString GetPassPhrase ()
        {
            // Returns the stored reference itself, so disposing it in the caller also affects this
            // provider.
            return passPhrase;
        }

		/// <summary>
		/// Saves the passphrase used to protect the private key file.
		/// </summary>
		/// <param name="passPhrase">Passphrase.</param>
        public virtual void SavePassPhrase(SecureString passPhrase){}
    }
}
