/*
 * Tests SSH access to a build host that shell scripts under stubs/host start and stop. BuildHost
 * starts it once for the test class, reads its key=value settings file, and at the end stops it
 * and deletes its state folder. The tests connect through MessagingService with the stored
 * password or a wrong one and inspect the connection result. They check failure types for a wrong
 * password, an unreachable port and a missing Xcode license, then broker installation with
 * checksum verification and an SCP download of a missing file. One test runs the whole program
 * path through Program.SshAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Messaging.Ssh;
using Xamarin.Messaging.Ssh.Exceptions;
using Xunit;

namespace DevTools.Tests
{
    // The build host stand-in of stubs/host (an OpenSSH server on 127.0.0.1 with the buildhost user), started once for the SSH tests.
    public class BuildHost : IDisposable
    {
        readonly string root = FindRoot();
        /// <summary>
        /// A temp folder per instance, passed to both scripts; the start script leaves
        /// buildhost.settings in it.
        /// </summary>
        public readonly string State = Path.Combine(Path.GetTempPath(), "buildhost-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Settings;

        public BuildHost()
        {
            Run("start-buildhost");
            // Each line splits at its first '=' only, so a value may itself contain '='; a
            // repeated key makes ToDictionary throw.
            Settings = File.ReadAllLines(Path.Combine(State, "buildhost.settings")).Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        }

        /// <summary>
        /// Every setting becomes a -key=value argument for Program.SshAsync.
        /// </summary>
        public string[] Args => Settings.Select(pair => $"-{pair.Key}={pair.Value}").ToArray();

        public string Address => Settings["host"] + ":" + Settings["sshPort"];

        public string User => Settings["user"];

        /// <summary>
        /// The password is passed as a callback that produces a SecureString.
        /// </summary>
        public Task<ConnectionResult> ConnectAsync(MessagingService service, string password, ConnectionSettings settings) =>
            service.ConnectAsync(Address, User, () => password.ToSecureString(), settings, CancellationToken.None);

        public void Dispose()
        {
            Run("stop-buildhost");
            Directory.Delete(State, true);
        }

        void Run(string script)
        {
            // Runs the script with bash and the state folder as its argument; a non-zero exit
            // fails fixture setup or teardown.
            using var process = Process.Start("bash", new[] { Path.Combine(root, "stubs", "host", script), State });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        static string FindRoot()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "DevTools.sln")))
                root = Path.GetDirectoryName(root);
            return root;
        }
    }

    /// <summary>
    /// xUnit creates one BuildHost for all tests in this class and disposes it after the last one.
    /// </summary>
    public class SshTests : IClassFixture<BuildHost>
    {
        readonly BuildHost host;

        public SshTests(BuildHost host)
        {
            this.host = host;
        }

        [Fact]
        public async Task SshStartsBrokerAndAgentOnTheHostAndTheAgentAnswersThroughTheForwardedPort()
        {
            var answer = await Program.SshAsync(host.Args);

            // The agent's version line, checked only by its prefix.
            Assert.StartsWith("DevTools0000 ", answer);
        }

        [Fact]
        public async Task WrongPasswordIsAnAuthenticationError()
        {
            var result = await host.ConnectAsync(new MessagingService(), "wrong", new ConnectionSettings());

            Assert.False(result.IsConnected);
            // Connection failures come back in the result rather than being thrown;
            // ErrorInfo.SourceException holds the underlying exception.
            Assert.IsType<MessagingAuthenticationException>(result.ErrorInfo.SourceException);
        }

        [Fact]
        public async Task UnreachableHostGivesAFailedResult()
        {
            // Nothing listens on a freshly freed port, so the socket error becomes the source
            // exception.
            var result = await new MessagingService().ConnectAsync("127.0.0.1:" + BrokerTests.FreePort(), host.User, () => host.Settings["password"].ToSecureString(), new ConnectionSettings(), CancellationToken.None);

            Assert.False(result.IsConnected);
            Assert.IsAssignableFrom<SocketException>(result.ErrorInfo.SourceException);
        }

        [Fact]
        public async Task HostWithoutAcceptedXcodeLicenseIsRefused()
        {
            // Moving the license file aside makes the host look as if the license was never
            // accepted; finally moves it back so later tests can still connect.
            var license = Path.Combine("/home", host.User, "Library", "Preferences", "com.apple.dt.Xcode.license");
            File.Move(license, license + ".off");
            try
            {
                // The license check applies even to an SSH-only connection.
                var result = await host.ConnectAsync(new MessagingService(), host.Settings["password"], new ConnectionSettings { ConnectSshOnly = true });

                Assert.False(result.IsConnected);
                Assert.IsType<XcodeLicenseException>(result.ErrorInfo.SourceException);
            }
            finally
            {
                File.Move(license + ".off", license);
            }
        }

        [Fact]
        public async Task InstalledBrokerIsVerifiedByChecksumsAndATamperedOneIsNot()
        {
            var service = new MessagingService();
            var result = await host.ConnectAsync(service, host.Settings["password"], new ConnectionSettings { ConnectSshOnly = true });
            Assert.True(result.IsConnected);
            var commands = service.CreateBrokerCommands();

            Assert.True(await commands.InstallBrokerAsync("0.0.1"));
            Assert.True(await commands.CheckBrokerInstalledAsync("0.0.1"));
            var home = await service.Ssh.Commands.GetHomeDirectoryAsync();
            // The host runs on this machine, so its files can be changed directly; appending to
            // the installed Broker.exe changes its checksum, and the same version then fails
            // verification.
            File.AppendAllText(home + "/Library/Caches/Xamarin/XMA/Broker/0.0.1/Broker.exe", "changed");
            Assert.False(await commands.CheckBrokerInstalledAsync("0.0.1"));
            await service.DisconnectAsync();
        }

        [Fact]
        public async Task DownloadOfAMissingFileFails()
        {
            var service = new MessagingService();
            Assert.True((await host.ConnectAsync(service, host.Settings["password"], new ConnectionSettings { ConnectSshOnly = true })).IsConnected);

            // Download throws synchronously with an SSH.NET exception when the remote file is
            // missing.
            Assert.ThrowsAny<Renci.SshNet.Common.SshException>(() => service.Ssh.Scp.Download("/nonexistent/file", new MemoryStream()));
            await service.DisconnectAsync();
        }
    }
}
