/*
 * Makes sure the remote SSH server authorizes a passphrase-protected local key pair, using an
 * already connected SSH and SCP session from the service. Missing keys, or keys that have no
 * stored passphrase, cause a new pair to be generated with the provider's passphrase. The public
 * key is then added to the server's authorized keys if it is absent, and any older unsecured
 * public key found locally is removed from the server.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Renci.SshNet;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    internal class SshKeysGenerator
    {
        private readonly ISshService sshService;
        private readonly ISshInformationProvider informationProvider;
        private readonly SshCommands sshCommands;

        internal SshKeysGenerator(ISshService sshService)
        {
            this.sshService = sshService;
            this.informationProvider = sshService.InformationProvider;
            // The cast with as gives null if Commands is some other ISshCommands implementation.
            this.sshCommands = sshService.Commands as SshCommands;
        }

        internal async Task CheckSshKeysAsync()
        {
            // Both connection checks return silently, so callers get no sign that nothing was
            // done.
            if (!sshService.IsConnected)
                return;

            if (sshService.Scp == null || !sshService.Scp.IsConnected)
                return;

            var privateKeyFile = informationProvider.GetPrivateKeyFile();
            var publicKeyFile = informationProvider.GetPublicKeyFile();

            // Regeneration runs when either the key pair or the passphrase file is missing. If
            // keys exist without a passphrase file, they are first renamed with an "unsecured-"
            // prefix so that the new pair can take the original names.
            if (!informationProvider.HasKeys() || !informationProvider.HasSecuredKeys())
            {
                if (informationProvider.HasKeys())
                {
                    File.Move(privateKeyFile, GetUnsecuredPrivateKeyFileName());
                    File.Move(publicKeyFile, GetUnsecuredPublicKeyFileName());
                }

                // GetPassPhraseAsync creates and saves a passphrase when none exists, so
                // HasSecuredKeys becomes true after this call.
                var passPhrase = await informationProvider.GetPassPhraseAsync().ConfigureAwait(false);
                await sshCommands.GenerateSshKeysAsync(sshService.Scp, publicKeyFile, privateKeyFile, passPhrase).ConfigureAwait(false);
            }

            // Runs on every call, so a key pair that exists locally but was never authorized is
            // still added to the server.
            bool hasAuthorizedKey = await sshCommands.HasAuthorizedKeyAsync(publicKeyFile, sshService.Scp).ConfigureAwait(false);
            if (!hasAuthorizedKey)
                await sshCommands.AddAuthorizedKeyAsync(publicKeyFile, sshService.Scp).ConfigureAwait(false);

            // Runs after the new key is authorized, so the server still accepts a key when the old
            // one is removed.
            await CheckUnsecureKeyAuthorizationAsync(sshService.Scp).ConfigureAwait(false);
        }

        private async Task CheckUnsecureKeyAuthorizationAsync(IMessagingScpClient scpClient)
        {
            string unsecuredPublicKeyFile = GetUnsecuredPublicKeyFileName();
            if (!File.Exists(unsecuredPublicKeyFile))
                return;

            bool hasAuthorizedKey = await sshCommands.HasAuthorizedKeyAsync(unsecuredPublicKeyFile, scpClient).ConfigureAwait(false);
            if (hasAuthorizedKey)
                await sshCommands.RemoveAuthorizedKeyAsync(unsecuredPublicKeyFile, scpClient).ConfigureAwait(false);
        }

        private string GetUnsecuredPrivateKeyFileName()
        {
            var file = informationProvider.GetPrivateKeyFile();
            // For a private key at folder/id_rsa this yields folder/unsecured-id_rsa.
            return Path.Combine(Path.GetDirectoryName(file), string.Format("unsecured-{0}", Path.GetFileName(file)));
        }

        private string GetUnsecuredPublicKeyFileName()
        {
            var file = informationProvider.GetPublicKeyFile();
            return Path.Combine(Path.GetDirectoryName(file), string.Format("unsecured-{0}", Path.GetFileName(file)));
        }
    }
}
