/*
 * Reads an SSH server's host key fingerprint by starting a connection and capturing the key sent
 * during the handshake. The host name is tried first and the IP address second. Each attempt
 * connects a fresh SshClient on a pool thread. Its HostKeyReceived event completes a
 * TaskCompletionSource with the fingerprint, and a failed connect faults it instead.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xamarin.Messaging.Ssh;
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
                // Any exception from the host-name attempt is swallowed, including the
                // OperationCanceledException set on failure, so the address can still be tried.
                fingerprint = await RetrieveFingerprintAsync(host).ConfigureAwait(false);
            }
            catch
            {
                fingerprint = null;
            }

            if(string.IsNullOrEmpty(fingerprint))
            {
                // The address attempt has no try block, so its failure reaches the caller.
                fingerprint = await RetrieveFingerprintAsync(address.ToString()).ConfigureAwait(false);
            }

            return fingerprint;
        }

        private Task<string> RetrieveFingerprintAsync(string host)
        {
            var tcs = new TaskCompletionSource<string>();

            // HostKeyReceived fires during key exchange, before authentication, so the result
            // comes from the handshake and not from these credentials.
            var client = new SshClient(host, "a", "b");

            client.HostKeyReceived += (s,e) =>
            {
                // BitConverter.ToString formats bytes as dash-separated hex, e.g. {0x1A, 0x2B}
                // becomes "1A-2B".
                if(e.FingerPrint != null)
                    tcs.SetResult(BitConverter.ToString(e.FingerPrint));
                else
                    tcs.SetException(new OperationCanceledException(Strings.SshFingerprintRetriever.Failed));
            };
            
            Task.Run(
                () =>
                {
                    try
                    {
                        client.Connect();
                    }
                    catch(Exception ex)
                    {
                        // The host key event may already have completed the task before Connect
                        // throws, and setting a result twice would throw, so only a task that is
                        // still pending is faulted.
                        if(!tcs.Task.IsCompleted)
                            tcs.SetException(new OperationCanceledException(Strings.SshFingerprintRetriever.Failed, ex));
                    }
                    finally
                    {
                        // By this point the task has been settled, either by the host key event or
                        // by the catch above.
                        client.Dispose();
                    }
                });

            return tcs.Task;
        }
    }
}
