/*
 * Gets a server's SSH host key fingerprint by opening a connection and capturing the key during
 * the handshake. The host name is tried first and the IP address is tried as a fallback. The
 * fingerprint is formatted by BitConverter as hyphen-separated hex pairs.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Renci.SshNet;
using Messages = Xamarin.Messaging.Ssh.Properties.Strings;

namespace Xamarin.Messaging.Ssh {
    public class SshFingerprintRetriever
    {
        public async Task<string> RetrieveFingerprintAsync (string host, IPAddress address)
        {
            string fingerprint = null;

            try {
                // Errors from the host-name attempt are swallowed so that the address attempt
                // still runs; errors from the address attempt reach the caller.
                fingerprint = await RetrieveFingerprintAsync (host).ConfigureAwait (false);
            } catch {
                fingerprint = null;
            }

            if (string.IsNullOrEmpty (fingerprint))
                fingerprint = await RetrieveFingerprintAsync (address.ToString ()).ConfigureAwait (false);

            return fingerprint;
        }

        Task<string> RetrieveFingerprintAsync (string host)
        {
            var tcs = new TaskCompletionSource<string> ();

            // The credentials have no effect on the result, because the handler completes the task
            // during key exchange, before authentication is tried.
            var client = new SshClient (host, "a", "b");
            client.HostKeyReceived += (s, e) => {
                if (e.FingerPrint != null)
                    tcs.SetResult (BitConverter.ToString (e.FingerPrint));
                else
                    tcs.SetException (new OperationCanceledException (Messages.SshFingerprintRetriever.Failed));
            };

            Task.Run (() => {
                try {
                    client.Connect ();
                } catch (Exception ex) {
                    // If the key has already arrived, the later authentication failure is ignored
                    // and the task keeps the fingerprint.
                    if (!tcs.Task.IsCompleted)
                        tcs.SetException (new OperationCanceledException (Messages.SshFingerprintRetriever.Failed, ex));
                } finally {
                    client.Dispose ();
                }
            });

            // Returned without waiting; the task completes from the event handler or from the
            // connect failure on the background task.
            return tcs.Task;
        }
    }
}
