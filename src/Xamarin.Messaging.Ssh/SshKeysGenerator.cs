/*
 * Makes sure the remote build host trusts a passphrase-protected client key pair. It works over an
 * already connected SSH and SCP session. Local keys that lack a saved passphrase are set aside,
 * and new protected keys are generated. The public key is added to the server's authorized keys if
 * it is missing. Finally, the old unprotected key is removed from that list when a renamed copy of
 * it exists locally.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
    internal class SshKeysGenerator
    {
        private readonly SshMessagingConnection connection;
        private readonly ISshInformationProvider informationProvider;
        private readonly SshCommands sshCommands;

        internal SshKeysGenerator(SshMessagingConnection connection, ISshInformationProvider informationProvider)
        {
            this.connection = connection;
            this.informationProvider = informationProvider;
            this.sshCommands = new SshCommands(new SshCommandRunner(connection));
        }

        /// <summary>
        /// Returns without doing anything, and without error, unless both the SSH and SCP clients
        /// are already connected.
        /// </summary>
        internal async Task GenerateSshKeysAsync()
        {
            if (!connection.SshClient.IsConnected)
            {
                return;
            }

            if (!connection.ScpClient.IsConnected)
            {
                return;
            }

            var privateKeyFile = informationProvider.GetPrivateKeyFile();
            var publicKeyFile = informationProvider.GetPublicKeyFile();

            // Keys are regenerated when the private key is missing or when keys exist but no
            // passphrase is stored. GetPassPhrase below creates and saves a passphrase if none
            // exists yet.
            if (!informationProvider.HasKeys() || !informationProvider.HasSecuredKeys())
            {
                // secure client private/public keys if they aren't
                if (informationProvider.HasKeys())
                {
                    // Existing unprotected keys are renamed rather than deleted, so
                    // CheckUnsecureKeyAuthorizationAsync can later find the old public key and
                    // revoke it on the server. A renamed copy left by an earlier run is revoked
                    // and deleted first.
                    await CheckUnsecureKeyAuthorizationAsync(connection.ScpClient).ConfigureAwait(false);
                    File.Delete(GetUnsecuredPrivateKeyFileName());
                    File.Delete(GetUnsecuredPublicKeyFileName());
                    File.Move(privateKeyFile, GetUnsecuredPrivateKeyFileName());
                    File.Move(publicKeyFile, GetUnsecuredPublicKeyFileName());
                }

                await sshCommands.GenerateSshKeysAsync(
                    connection.ScpClient,
                    publicKeyFile,
                    privateKeyFile,
                    informationProvider.GetPassPhrase()).ConfigureAwait(false);
            }

            // Runs on every call, so a key that was generated earlier but never authorized still
            // gets added.
            if (!await sshCommands.HasAuthorizedKeyAsync(publicKeyFile, connection.ScpClient).ConfigureAwait(false))
            {
                await sshCommands.AddAuthorizedKeyAsync(publicKeyFile, connection.ScpClient).ConfigureAwait(false);
            }

            // check if client unsecured keys are authorized and remove them from the server if they are
            await CheckUnsecureKeyAuthorizationAsync(connection.ScpClient).ConfigureAwait(false);
        }

        /// <summary>
        /// Does nothing when no renamed public key exists locally.
        /// </summary>
        private async Task CheckUnsecureKeyAuthorizationAsync(IMessagingScpClient scpClient)
        {
            var unsecuredPublicKeyFile = GetUnsecuredPublicKeyFileName();
            if (!File.Exists(unsecuredPublicKeyFile))
            {
                return;
            }

            if (await sshCommands.HasAuthorizedKeyAsync(unsecuredPublicKeyFile, scpClient).ConfigureAwait(false))
            {
                await sshCommands.RemoveAuthorizedKeyAsync(unsecuredPublicKeyFile, scpClient).ConfigureAwait(false);
            }
        }

        private string GetUnsecuredPrivateKeyFileName()
        {
            var privateKeyFile = informationProvider.GetPrivateKeyFile();
            return Path.Combine(Path.GetDirectoryName(privateKeyFile), string.Format("unsecured-{0}", Path.GetFileName(privateKeyFile)));
        }

        private string GetUnsecuredPublicKeyFileName()
        {
            var publicKeyFile = informationProvider.GetPublicKeyFile();
            return Path.Combine(Path.GetDirectoryName(publicKeyFile), string.Format("unsecured-{0}", Path.GetFileName(publicKeyFile)));
        }
    }
}
