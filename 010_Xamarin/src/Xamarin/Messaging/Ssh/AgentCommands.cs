/*
 * Installs, verifies, starts and probes a remote agent over SSH. Install and verify take the
 * agent's zip from ZipPath on the local machine and hand it, with a remote folder under the
 * messaging root in the home directory, to the zip routines of the base class; the remote home
 * directory is fetched again each time a path is built. Start launches the executable through the
 * SSH commands and then polls the base class's initialization check until it reports ready or time
 * runs out. Install, verify and the running checks trace errors and return false, while start lets
 * errors escape.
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
    /// Defines commands that can be issued to a Xamarin.Message.Agent as defined in the 
    /// MessagingContext.
    /// </summary>
    public class AgentCommands : MessagingCommands<AgentInfo>
    {
        private static readonly ITracer tracer = Tracer.Get<AgentCommands>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AgentCommands"/> class.
        /// </summary>
        public AgentCommands(ISshCommands commands, IMessagingFileManager fileManager, bool developerMode)
            : base(commands, fileManager, developerMode)
        {
            // Defaults to the folder that holds this assembly, so the agent zips are expected
            // beside the library unless ZipPath is set.
            ZipPath = System.IO.Path.GetDirectoryName(typeof(AgentCommands).Assembly.Location);
        }

        /// <summary>
        /// Gets or sets the zip path where Xamarin.Messaging.Agent artifacts are.
        /// </summary>
        /// <value>The zip path.</value>
        public string ZipPath { get; set; }

        /// <summary>
        /// Installs the specified agent.
        /// </summary>
        /// <returns><c>true</c>, if agent has been installed, <c>false</c> otherwise.</returns>
        /// <param name="identifier">The agent information.</param>
        /// <param name="checkIntegrityAfterInstall">If <c>true</c> validate the installation.</param>
        public override async Task<bool> InstallAsync(AgentInfo identifier, bool checkIntegrityAfterInstall = true)
        {
            try
            {
                // The zip is named after the agent only, so one local zip serves whatever version
                // is being installed.
                var localZipFile = GetLocalAgentZipFile(identifier);
                // A fresh GUID-suffixed folder under /tmp is used for each install attempt, so
                // repeated uploads do not land in the same place.
                var serverTempPath = GetRemoteAgentTempPath(identifier);
                var serverInstallPath = await GetRemoteAgentInstallPathAsync(identifier).ConfigureAwait(false);

                // The target folder already includes the version, and the version string is also
                // passed along to the base class.
                return await InstallZipFileAsync(
                    localZipFile,
                    serverTempPath,
                    serverInstallPath,
                    identifier.Version,
                    checkIntegrityAfterInstall,
                    true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure, whether in path lookup or installation, is traced and reported as
                // false rather than thrown.
                tracer.Error(ex, Resources.AgentCommands_Install_Error, identifier.DisplayName);
                return false;
            }
        }

        /// <summary>
        /// Verifies the installation of the specified agent.
        /// </summary>
        /// <returns><c>true</c>, if installation is verified, <c>false</c> otherwise.</returns>
        /// <param name="identifier">The agent information.</param>
        public override async Task<bool> VerifyInstallationAsync(AgentInfo identifier)
        {
            try
            {
                var localZipFile = GetLocalAgentZipFile(identifier);
                var serverInstallPath = await GetRemoteAgentInstallPathAsync(identifier).ConfigureAwait(false);
                // Verification is delegated to the base class with the same local zip and
                // versioned folder that InstallAsync uses.
                return await VerifyZipFileInstallationAsync(localZipFile, serverInstallPath, identifier.Version).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.AgentCommands_Check_Error, identifier.DisplayName);
                return false;
            }
        }

        /// <summary>
        /// Starts the agent process in the remote device.
        /// </summary>
        /// <param name="identifier">The agent information.</param>
        /// <param name="port">The TCP connection port.</param>
        /// <param name="timeout">The timeout in milliseconds to start the process.</param>
        /// <param name="options">Options for the process to be started.</param> 
        /// <returns>A task that reprsents the started agent process.</returns>
        public override async Task StartProcessAsync(AgentInfo identifier, int port, int timeout = 60000, StartOptions options = null)
        {
            var serverExeFile = await GetRemoteAgentExeFileAsync(identifier).ConfigureAwait(false);
            // A null options argument falls back to StartOptions.Default. The same timeout is
            // handed to the launch call, and the returned process information is what the polling
            // loop checks.
            var processInformation = await commands.StartProcessWithLaunchCtlAsync(serverExeFile, port, developerMode, timeout, options ?? StartOptions.Default).ConfigureAwait(false);

            tracer.Verbose(Resources.AgentCommands_Starting, serverExeFile, processInformation.SessionId);

            bool agentInitialized = false;

            // The stopwatch starts only after the launch returns, so launch time is not counted
            // against the polling budget.
            var agentTimer = new System.Diagnostics.Stopwatch();

            try
            {
                agentTimer.Start();
                do
                {
                    // Checked before each probe. With the default 60000 ms and 500 ms pauses, at
                    // most about 120 probes fit, and fewer when each probe is slow; this
                    // TimeoutException is thrown outside the inner try, so it is not wrapped.
                    if (agentTimer.ElapsedMilliseconds >= timeout)
                    {
                        throw new TimeoutException(string.Format(Resources.AgentCommands_StartAgent_Timeout, identifier.Name, timeout));
                    }

                    try
                    {
                        agentInitialized = await CheckProcessInitializationAsync(processInformation, serverExeFile).ConfigureAwait(false);
                        if (!agentInitialized)
                        {
                            // Pauses half a second between probes so the remote host is not
                            // queried in a tight loop.
                            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A MessagingException passes through unchanged and anything else is
                        // wrapped in one with the same message, so callers only need to catch
                        // MessagingException for probe failures.
                        if (ex is MessagingException)
                        {
                        throw;
                    }

                        throw new MessagingException(ex.Message, ex);
                    }
                }
                while (!agentInitialized);
            }
            finally
            {
                agentTimer.Stop();
            }
        }

        /// <summary>
        /// Checks if the Xamarin.Messaging.Agent application is runnig in the connected host.
        /// It queries for the process id using the latest installed version of the application.
        /// </summary>
        /// <returns><c>true</c>, if agent is running, <c>false</c> otherwise.</returns>
        /// <param name="agent">The agent.</param>
        public async Task<bool> CheckAgentRunnigAsync(AgentInfo agent)
        {
            try
            {
                // Probes the executable for the agent's own Version, without a port.
                var agentFile = await GetRemoteAgentExeFileAsync(agent).ConfigureAwait(false);
                return await CheckRemoteProcessRunningAsync(agentFile).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.AgentCommands_Check_Run, agent.DisplayName);
                return false;
            }
        }

        /// <summary>
        /// Checks if the Xamarin.Messaging.Agent application is runnig in the connected host for a specific TCP port and version.
        /// </summary>
        /// <returns><c>true</c>, if agent is running, <c>false</c> otherwise.</returns>
        /// <param name="agent">The agent.</param>
        /// <param name="port">TCP port.</param>
        /// <param name="version">Agent version.</param>
        public async Task<bool> CheckAgentRunnigAsync(AgentInfo agent, int port, string version)
        {
            try
            {
                // The probed string is the executable path followed by a space and the port, for
                // example ending in <Name>.exe 50123.
                var agentFile = await GetRemoteAgentExeFileAsync(agent, port, version).ConfigureAwait(false);
                return await CheckRemoteProcessRunningAsync(agentFile).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.AgentCommands_Check_Run, agent.DisplayName);
                return false;
            }
        }

        /// <summary>
        /// Gets the remote agent install path for the specified version.
        /// </summary>
        /// <returns>The remote agent install path.</returns>
        /// <param name="agentInfo">Agent information.</param>
        /// <param name="version">Agent version.</param>
        public async Task<string> GetRemoteAgentInstallPathAsync(AgentInfo agentInfo, string version)
        {
            var path = await GetRemoteAgentsInstallPathAsync().ConfigureAwait(false);
            // Gives <messaging root>/Agents/<Name>/<version> on the remote host for an explicit
            // version, whereas the private overload uses agentInfo.Version.
            return PlatformPath.GetPathForUnix(System.IO.Path.Combine(path, agentInfo.Name, version));
        }

        /// <summary>
        /// Gets the remote agent install path.
        /// </summary>
        /// <returns>The remote agent install path.</returns>
        /// <param name="agentInfo">Agent information.</param>
        private async Task<string> GetRemoteAgentInstallPathAsync(AgentInfo agentInfo)
        {     
            var path = await GetRemoteAgentsInstallPathAsync().ConfigureAwait(false);
            return PlatformPath.GetPathForUnix(System.IO.Path.Combine(path, agentInfo.Name, agentInfo.Version));
        }

        private async Task<string> GetRemoteAgentsInstallPathAsync()
        {
            string homeDirectory = await commands.GetHomeDirectoryAsync().ConfigureAwait(false);
            // MessagingContext.GetXmaPath maps the remote home directory to the messaging root.
            // Path.Combine uses the local separator, so the result is converted for the Unix host.
            var path = System.IO.Path.Combine(MessagingContext.GetXmaPath(homeDirectory), "Agents");
            return PlatformPath.GetPathForUnix(path);
        }

        private async Task<string> GetRemoteAgentExeFileAsync(AgentInfo agentInfo)
        {
            var path = await GetRemoteAgentInstallPathAsync(agentInfo).ConfigureAwait(false);
            // The executable is <Name>.exe inside the versioned install folder.
            return PlatformPath.GetPathForUnix(System.IO.Path.Combine(path, agentInfo.Name + ".exe"));
        }

        private async Task<string> GetRemoteAgentExeFileAsync(AgentInfo agentInfo, int port)
        {
            var path = await GetRemoteAgentExeFileAsync(agentInfo).ConfigureAwait(false);
            // Appends a space and the port to the executable path.
            return path + " " + port.ToString();
        }

        private async Task<string> GetRemoteAgentExeFileAsync(AgentInfo agentInfo, string version)
        {
            var path = await GetRemoteAgentInstallPathAsync(agentInfo, version).ConfigureAwait(false);
            return PlatformPath.GetPathForUnix(System.IO.Path.Combine(path, agentInfo.Name + ".exe"));
        }

        private async Task<string> GetRemoteAgentExeFileAsync(AgentInfo agentInfo, int port, string version)
        {
            var path = await GetRemoteAgentExeFileAsync(agentInfo, version).ConfigureAwait(false);       
            // Same shape as the unversioned overload: executable path, a space, then the port.
            return path + " " + port.ToString();
        }

        private string GetRemoteAgentTempPath(AgentInfo agentInfo)
        {
            // Produces, for example, /tmp/<Name>-<Version>-<new GUID>, with a new GUID on every
            // call.
            return "/tmp/" + agentInfo.Name + "-" + agentInfo.Version + "-" + Guid.NewGuid().ToString();
        }

        private string GetLocalAgentZipFile(AgentInfo agent)
        {
            // GetFilePath from the base class resolves <Name>.zip under ZipPath.
            return GetFilePath(ZipPath, agent.Name + ".zip");
        }
    }
}
