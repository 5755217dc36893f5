/*
 * Installs, verifies, starts and probes the single remote broker over SSH, where the generic
 * identifier is the broker's version string. Remote paths are built as for agents but under a
 * Broker folder keyed by version alone, and the local zip is always BrokerInfo.Name plus .zip from
 * ZipPath. Install, verify and the running check trace failures and return false. Start polls the
 * base class's initialization check every half second until it reports ready or time runs out, and
 * lets errors escape.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Messaging.Common;
using Xamarin.Messaging.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Defines commands to operate with a Xamarin.Message.Broker, as defined in the MessagingContext.
    /// </summary>
    public class BrokerCommands : MessagingCommands<string>
    {
        private static readonly ITracer tracer = Tracer.Get<BrokerCommands>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BrokerCommands"/> class.
        /// </summary>
        public BrokerCommands(ISshCommands commands, IMessagingFileManager fileManager, bool developerMode)
            : base(commands, fileManager, developerMode)
        {
            // Defaults to the directory of this assembly.
            ZipPath = System.IO.Path.GetDirectoryName(typeof(BrokerCommands).Assembly.Location);
        }

        /// <summary>
        /// Gets or sets the zip path where Xamarin.Messaging.Broker artifacts are.
        /// </summary>
        /// <value>The zip path.</value>
        public string ZipPath { get; set; }

        /// <summary>
        /// Installs the agent as the specified version.
        /// </summary>
        /// <returns><c>true</c>, if broker has been installed, <c>false</c> otherwise.</returns>
        /// <param name="identifier">Broker version to install.</param>
        /// <param name="checkIntegrityAfterInstall">If <c>true</c> validate the installation.</param>
        public override async Task<bool> InstallAsync(string identifier, bool checkIntegrityAfterInstall = true)
        {
            try
            {
                // The local zip does not depend on the version, so every version is installed from
                // the same file.
                var localZipFile = GetLocalBrokerZipFile();
                // Produces, for example, /tmp/<BrokerName>-<version>-<new GUID>, which differs on
                // every attempt.
                var serverTempPath = GetRemoteBrokerTempPath(identifier);
                var serverInstallPath = await GetRemoteBrokerInstallPathAsync(identifier).ConfigureAwait(false);

                // The version serves both as the install-folder name and as the version argument
                // to the base class.
                return await InstallZipFileAsync(localZipFile, serverTempPath, serverInstallPath, identifier, checkIntegrityAfterInstall, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors are traced without the version and turned into false.
                tracer.Error(ex, Resources.BrokerCommands_Install_Error);
                return false;
            }
        }

        /// <summary>
        /// Verifies the broker installation.
        /// </summary>
        /// <returns><c>true</c>, if broker installation is verified, <c>false</c> otherwise.</returns>
        public override async Task<bool> VerifyInstallationAsync(string identifier)
        {
            try
            {
                var localZipFile = GetLocalBrokerZipFile();
                var serverInstallPath = await GetRemoteBrokerInstallPathAsync(identifier).ConfigureAwait(false);
                // Uses the same local zip and versioned folder as InstallAsync, so verification
                // targets what was installed.
                return await VerifyZipFileInstallationAsync(localZipFile, serverInstallPath, identifier).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.BrokerCommands_Check_Error);
                return false;
            }
        }

        /// <summary>
        /// Starts the broker process in the remote device.
        /// </summary>
        /// <param name="identifier">The broker version.</param>
        /// <param name="port">The TCP connection port.</param>
        /// <param name="timeout">The timeout in milliseconds to start the process.</param>
        /// <param name="options">Options for the process to be started.</param> 
        /// <returns>A task that reprsents the started broker process.</returns>
        public override async Task StartProcessAsync(string identifier, int port, int timeout = 60000, StartOptions options = null)
        {
            var serverExeFile = await GetRemoteBrokerExeFileAsync(identifier).ConfigureAwait(false);
            // Null options fall back to StartOptions.Default, and the timeout in milliseconds is
            // also given to the launch call.
            var processInformation = await commands.StartProcessWithLaunchCtlAsync(serverExeFile, port, developerMode, timeout, options ?? StartOptions.Default).ConfigureAwait(false);

            tracer.Verbose(Resources.BrokerCommands_Starting, serverExeFile, processInformation.SessionId);

            bool brokerInitialized = false;

            // Started after the launch returns, so only polling time counts toward the timeout.
            var brokerTimer = new System.Diagnostics.Stopwatch();

            try
            {
                brokerTimer.Start();
                do
                {
                    // Checked before every probe. With 60000 ms and fast probes, about 120 pauses
                    // of 500 ms fit before the TimeoutException, which is thrown outside the inner
                    // try and so is not wrapped.
                    if (brokerTimer.ElapsedMilliseconds >= timeout)
                    {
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
                        // Probe failures reach the caller as MessagingException: existing ones are
                        // rethrown as they are, and others are wrapped with their message and
                        // inner exception kept.
                        if (ex is MessagingException)
                        {
                        throw;
                    }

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
        /// Checks the broker running.
        /// </summary>
        /// <returns><c>true</c>, if broker was checked, <c>false</c> otherwise.</returns>
        public async Task<bool> CheckBrokerRunningAsync(int port, string version = ThisAssembly.Version)
        {
            try
            {
                // The version defaults to this library's own version constant; the probed string
                // is the executable path, a space and the port.
                var agentFile = await GetRemoteBrokerExeFileAsync(version, port).ConfigureAwait(false);
                return await CheckRemoteProcessRunningAsync(agentFile).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.BrokerCommands_Check_Run);
                return false;
            }
        }

        private async Task<string> GetRemoteBrokersInstallPathAsync()
        {
            string homeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);
            // The broker lives under <messaging root>/Broker/<version>, with the root derived from
            // a remote home directory fetched on every call.
            var path = System.IO.Path.Combine(MessagingContext.GetXmaPath(homeDirectory), "Broker");
            return PlatformPath.GetPathForUnix(path);
        }

        private async Task<string> GetRemoteBrokerInstallPathAsync(string version)
        {
            var directoryPath = await GetRemoteBrokersInstallPathAsync().ConfigureAwait(false);
            return PlatformPath.GetPathForUnix(System.IO.Path.Combine(directoryPath, version));
        }

        private async Task<string> GetRemoteBrokerExeFileAsync(string version)
        {
            var directoryPath = await GetRemoteBrokerInstallPathAsync(version).ConfigureAwait(false);
            // Joined with a literal slash rather than Path.Combine, giving <install
            // folder>/<BrokerName>.exe.
            return directoryPath + "/" + BrokerInfo.Name + ".exe";
        }

        private async Task<string> GetRemoteBrokerExeFileAsync(string version, int port)
        {
            var directoryPath = await GetRemoteBrokerInstallPathAsync(version).ConfigureAwait(false);
            // Executable path plus a space and the port, for example ending in .exe 50123; this is
            // the string given to the running check.
            return PlatformPath.GetPathForUnix(System.IO.Path.Combine(directoryPath, BrokerInfo.Name + ".exe")) + " " + port.ToString();
        }

        private string GetRemoteBrokerTempPath(string version)
        {
            return "/tmp/" + BrokerInfo.Name + "-" + version + "-" + Guid.NewGuid().ToString();
        }

        private string GetLocalBrokerZipFile()
        {
            // GetFilePath from the base class locates <BrokerName>.zip under ZipPath.
            return GetFilePath(ZipPath, BrokerInfo.Name + ".zip");
        }
    }
}
