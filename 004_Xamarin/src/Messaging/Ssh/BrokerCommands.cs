/*
 * Manages the message broker on the remote Mac host the same way agents are managed, except that
 * the identifier is just the broker version string and the name comes from BrokerInfo.Name.
 * Install and verify use <ZipPath>/<broker name>.zip and the remote folder <XMA
 * path>/Broker/<version>. StartProcessAsync launches the executable with launchctl and polls for
 * initialization, and CheckBrokerRunningAsync looks for the running executable together with its
 * port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// The string type argument is the broker version, used both as the folder name and as the
    /// version handed to the base install and verify.
    /// </summary>
    public class BrokerCommands : MessagingCommands<string>
    {
        private static readonly ITracer tracer = Tracer.Get<BrokerCommands>();

        public BrokerCommands(ISshCommands commands, IMessagingFileManager fileManager, 
            bool developerMode) : 
            base(commands, fileManager,
                developerMode)
        {
            // Defaults to the directory of this assembly, where the broker zip is looked for.
            ZipPath = Path.GetDirectoryName(typeof(BrokerCommands).Assembly.Location);
        }

        public string ZipPath { get; set; }

        /// <summary>
        /// The temp upload folder and the install folder both depend on the version. Failures,
        /// including remote lookups, are traced and reported as false.
        /// </summary>
        public override async Task<bool> InstallAsync(string identifier, bool checkIntegrityAfterInstall = true)
        {
            try
            {
                string localZipFile = GetLocalBrokerZipFile();
                string serverTempPath = GetRemoteBrokerTempPath(identifier);
                string serverInstallPath = await GetRemoteBrokerInstallPathAsync(identifier).ConfigureAwait(false);

                return await InstallZipFileAsync(localZipFile, serverTempPath, serverInstallPath, identifier, checkIntegrityAfterInstall, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.BrokerCommands_Install_Error);
                return false;
            }
        }

        public override async Task<bool> VerifyInstallationAsync(string identifier)
        {
            try
            {
                string localZipFile = GetLocalBrokerZipFile();
                string serverInstallPath = await GetRemoteBrokerInstallPathAsync(identifier).ConfigureAwait(false);

                return await VerifyZipFileInstallationAsync(localZipFile, serverInstallPath, identifier).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.BrokerCommands_Check_Error);
                return false;
            }
        }

        /// <summary>
        /// Polls every 500 ms and checks the elapsed time before each attempt. The timeout is in
        /// milliseconds and counts from after launchctl returns. Check errors other than
        /// MessagingException are wrapped in one, while running out of time throws
        /// TimeoutException.
        /// </summary>
        public override async Task StartProcessAsync(string identifier, int port, int timeout = 60000, StartOptions options = null)
        {
            // Start on remote device by launchctl utility
            string serverExeFile = await GetRemoteBrokerExeFileAsync(identifier).ConfigureAwait(false);
            var processInformation = await this.commands.StartProcessWithLaunchCtlAsync(serverExeFile, port, developerMode, timeout, options ?? StartOptions.Default).ConfigureAwait(false);

            tracer.Verbose(Resources.BrokerCommands_Starting, serverExeFile, processInformation.SessionId);

            //Check if broker is running on server
            bool brokerInitialized = false;
            var brokerTimer = new Stopwatch();
            try
            {
                brokerTimer.Start();
                do
                {
                    if (brokerTimer.ElapsedMilliseconds >= timeout)
                    {
                        // Unlike the agent message, this one is formatted with the timeout only.
                        throw new TimeoutException(string.Format(Resources.BrokerCommands_StartBroker_Timeout, timeout));
                    }

                    try
                    {
                        brokerInitialized = await CheckProcessInitializationAsync(processInformation, serverExeFile).ConfigureAwait(false);

                        if (!brokerInitialized)
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rethrows MessagingException unchanged so it is not wrapped twice.
                        if (ex is MessagingException) { throw; }
                        throw new MessagingException(ex.Message, ex);
                    }
                }
                while (!brokerInitialized);
            }
            finally
            {
                brokerTimer.Stop();
            }
        }

        /// <summary>
        /// The default version equals ThisAssembly.Version, so without an argument this checks for
        /// this build's broker. The text checked is '&lt;exe path&gt; &lt;port&gt;', and any error
        /// yields false.
        /// </summary>
        public async Task<bool> CheckBrokerRunningAsync(int port, string version = "1.1.6.132")
        {
            try
            {
                string serverExeFile = await GetRemoteBrokerExeFileAsync(version, port).ConfigureAwait(false);

                return await CheckRemoteProcessRunningAsync(serverExeFile).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.BrokerCommands_Check_Run);
                return false;
            }
        }

        private async Task<string> GetRemoteBrokersInstallPathAsync()
        {
            var homeDirectory = await this.commands.GetHomeDirectoryAsync().ConfigureAwait(false);

            // Brokers sit in a Broker folder under the same XMA path that holds the Agents folder,
            // with one subfolder per version.
            var serverAgentsPath = Path.Combine(MessagingContext.GetXmaPath(homeDirectory), "Broker");
            return PlatformPath.GetPathForUnix(serverAgentsPath);
        }

        private async Task<string> GetRemoteBrokerInstallPathAsync(string version)
        {
            string brokersPath = await GetRemoteBrokersInstallPathAsync().ConfigureAwait(false);
            return PlatformPath.GetPathForUnix(Path.Combine(brokersPath, version));
        }

        private async Task<string> GetRemoteBrokerExeFileAsync(string version)
        {
            string installDir = await GetRemoteBrokerInstallPathAsync(version).ConfigureAwait(false);
            // Joins with '/' directly, while the port overload uses Path.Combine plus Unix
            // conversion; both yield '<install dir>/<broker name>.exe'.
            return installDir + "/" + BrokerInfo.Name + ".exe";
        }

        private async Task<string> GetRemoteBrokerExeFileAsync(string version, int port)
        {
            string installDir = await GetRemoteBrokerInstallPathAsync(version).ConfigureAwait(false);
            string exeFile = PlatformPath.GetPathForUnix(Path.Combine(installDir, BrokerInfo.Name + ".exe"));
            // Returns a command line, for example '<install dir>/<broker name>.exe 50000', not a
            // bare file path.
            return exeFile + " " + port;
        }

        private string GetRemoteBrokerTempPath(string version)
        {
            // Follows the same /tmp/<name>-<version>-<guid> pattern as agents, unique on each
            // call.
            return "/tmp/" + BrokerInfo.Name + "-" + version + "-" + System.Guid.NewGuid();
        }

        private string GetLocalBrokerZipFile()
        {
            return GetFilePath(ZipPath,  BrokerInfo.Name + ".zip");
        }
    }
}
