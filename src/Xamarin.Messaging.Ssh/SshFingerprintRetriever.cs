/*
 * Reads an SSH server's host key fingerprint by starting an SSH.NET connection and completing a
 * task from the HostKeyReceived event, which fires during the handshake. The public method tries
 * the host name first and falls back to the IP address when that attempt throws or yields nothing.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Renci.SshNet;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class SshFingerprintRetriever
    {
        public async Task<string> RetrieveFingerprintAsync(string host, IPAddress address)
        {
            string fingerprint = null;
            try
            {
                fingerprint = await RetrieveFingerprintAsync(host).ConfigureAwait(false);
            }
            catch
            {
                fingerprint = null;
            }

            // Only the first attempt is guarded; an exception from the address attempt reaches the
            // caller.
            if (string.IsNullOrEmpty(fingerprint))
            {
                fingerprint = await RetrieveFingerprintAsync(address.ToString()).ConfigureAwait(false);
            }

            return fingerprint;
        }

        private Task<string> RetrieveFingerprintAsync(string host)
        {
            var tcs = new TaskCompletionSource<string>();
            var client = new SshClient(host, "a", "b");

            client.HostKeyReceived += (s, e) =>
            {
                if (e.FingerPrint != null)
                {
                    // BitConverter.ToString gives uppercase hex pairs joined by hyphens, so bytes
                    // 0x1A, 0x2B become "1A-2B".
                    tcs.SetResult(BitConverter.ToString(e.FingerPrint));
                }
                else
                {
                    tcs.SetException(new OperationCanceledException(Strings.SshFingerprintRetriever.Failed));
                }
            };

            var connectionTask = Task.Run(() =>
            {
                try
                {
                    client.Connect();
                }
                catch (Exception ex)
                {
                    // Connect can fail after the host key has already completed the task, for
                    // example at authentication; this check keeps that later error from being set
                    // on a finished task, which would throw.
                    if (!tcs.Task.IsCompleted)
                    {
                        tcs.SetException(new OperationCanceledException(Strings.SshFingerprintRetriever.Failed, ex));
                    }
                }
                finally
                {
                    client.Dispose();
                }
            });

            return tcs.Task;
        }
    }
}
