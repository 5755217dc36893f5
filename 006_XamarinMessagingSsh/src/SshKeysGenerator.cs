/*
 * Makes sure the remote host accepts a passphrase-protected local key pair. CheckSshKeysAsync
 * needs the connection's SSH and SCP clients to be connected already. It generates keys when none
 * exist or no passphrase is stored, and adds the public key to the remote authorised keys if it is
 * missing. Finally it removes any older unprotected key that was set aside. Remote work goes
 * through SshCommands over an SshCommandRunner bound to the same connection.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
    internal class SshKeysGenerator
    {
        private readonly SshMessagingConnection connection;
        private readonly SshCommands sshCommands;
        private readonly ISshInformationProvider informationProvider;

        internal SshKeysGenerator(SshMessagingConnection connection, ISshInformationProvider informationProvider)
        {
            this.connection          = connection;
            this.informationProvider = informationProvider;
            sshCommands              = new SshCommands(new SshCommandRunner(connection));
        }

        /// <summary>
        /// This method generates the RSA keys and copy the public one to the server.
        /// </summary>
        internal async Task CheckSshKeysAsync()
        {
            // If either client is disconnected, the method returns without doing anything or
            // reporting an error, so callers must connect first.
            if(!connection.SshClient.IsConnected)
                return;

            if(!connection.ScpClient.IsConnected)
                return;

            var privateFile = informationProvider.GetPrivateKeyFile();
            var publicFile = informationProvider.GetPublicKeyFile();

            if(!informationProvider.HasKeys() || !informationProvider.HasSecuredKeys())
            {
                // Keys that exist without a stored passphrase are renamed to unsecured-id_rsa and
                // unsecured-id_rsa.pub, freeing the original names for the new protected keys.
                // Unsecured files left by an earlier run are revoked remotely and deleted first.
                if(informationProvider.HasKeys())
                {
                    await CheckUnsecureKeyAuthorizationAsync(connection.ScpClient).ConfigureAwait(false);
                    File.Delete(GetUnsecuredPrivateKeyFileName());
                    File.Delete(GetUnsecuredPublicKeyFileName());
                    File.Move(privateFile, GetUnsecuredPrivateKeyFileName());
                    File.Move(publicFile, GetUnsecuredPublicKeyFileName());
                }
                
                // GetPassPhrase is evaluated before generation starts and creates and stores a
                // passphrase if none exists, so the new keys match the stored passphrase.
                await sshCommands
                    .GenerateSshKeysAsync(connection.ScpClient, publicFile, privateFile, informationProvider.GetPassPhrase())
                    .ConfigureAwait(false);
            }

            var containsAuthorizedKey = await sshCommands.HasAuthorizedKeyAsync(publicFile, connection.ScpClient).ConfigureAwait(false);
            if(!containsAuthorizedKey)
                await sshCommands.AddAuthorizedKeyAsync(publicFile, connection.ScpClient).ConfigureAwait(false);
            
            // Runs after the new key has been authorised, so the old key is removed only once a
            // replacement is in place on the host.
            await CheckUnsecureKeyAuthorizationAsync(connection.ScpClient).ConfigureAwait(false);
        }

        private async Task CheckUnsecureKeyAuthorizationAsync(IMessagingScpClient scpClient)
        {
            var unsecuredPublicKeyFile = GetUnsecuredPublicKeyFileName();
            // The renamed public key file is the only local record of the old key; without it
            // nothing is removed remotely.
            if(!File.Exists(unsecuredPublicKeyFile))
                return;

            var containsUnsaveAuthorizedKey = await sshCommands.HasAuthorizedKeyAsync(unsecuredPublicKeyFile, scpClient).ConfigureAwait(false);
            if(containsUnsaveAuthorizedKey)
                await sshCommands.RemoveAuthorizedKeyAsync(unsecuredPublicKeyFile, scpClient).ConfigureAwait(false);
        }

        private string GetUnsecuredPrivateKeyFileName()
        {
            var privateFile = informationProvider.GetPrivateKeyFile();
            return Path.Combine(Path.GetDirectoryName(privateFile), string.Format("unsecured-{0}", Path.GetFileName(privateFile)));
        }

        private string GetUnsecuredPublicKeyFileName()
        {
            var publicFile = informationProvider.GetPublicKeyFile();
            return Path.Combine(Path.GetDirectoryName(publicFile), string.Format("unsecured-{0}", Path.GetFileName(publicFile)));
        }
    }
}
