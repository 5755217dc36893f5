/*
 * Manages helper agents on the remote Mac host. It installs each agent from a local zip, verifies
 * an installation, starts the agent through launchctl and polls until it reports initialized, and
 * checks whether it is running. Every remote location is derived from the remote home directory as
 * <XMA path>/Agents/<agent name>/<version>, with <agent name>.exe inside. The heavy work is
 * delegated to the MessagingCommands base class and the ISshCommands instance it holds. Install,
 * verify and running checks log failures and return false, while StartProcessAsync throws.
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
    /// Specializes MessagingCommands with AgentInfo as the identifier, so the agent's name and
    /// version come from that description.
    /// </summary>
    public class AgentCommands : MessagingCommands<AgentInfo>
    {
        private static readonly ITracer tracer = Tracer.Get<AgentCommands>();

        public AgentCommands(ISshCommands commands, IMessagingFileManager fileManager, 
            bool developerMode) : 
            base(commands, fileManager, developerMode)
        {
            // Local zips default to the folder that holds this assembly; set ZipPath to read them
            // from elsewhere.
            ZipPath = Path.GetDirectoryName(typeof(AgentCommands).Assembly.Location);
        }

        public string ZipPath { get; set; }

        /// <summary>
        /// Uploads &lt;ZipPath&gt;/&lt;Name&gt;.zip to a fresh /tmp folder and installs it into the
        /// version folder through the base class, passing the agent's version and the integrity
        /// flag. Any exception, including a failed home-directory lookup, is traced and reported as
        /// false.
        /// </summary>
        public override async Task<bool> InstallAsync(AgentInfo identifier, bool checkIntegrityAfterInstall = true)
        {
            try
            {
                string localZipFile = GetLocalAgentZipFile(identifier);
                string serverTempPath = GetRemoteAgentTempPath(identifier);
                string serverInstallPath = await GetRemoteAgentInstallPathAsync(identifier).ConfigureAwait(false);

                return await InstallZipFileAsync(localZipFile, serverTempPath, serverInstallPath, identifier.Version, checkIntegrityAfterInstall, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.AgentCommands_Install_Error, identifier.DisplayName);
                return false;
            }
        }

        /// <summary>
        /// Compares the local zip with the installed version folder through the base class; errors
        /// become false rather than exceptions.
        /// </summary>
        public override async Task<bool> VerifyInstallationAsync(AgentInfo identifier)
        {
            try
            {
                string localZipFile = GetLocalAgentZipFile(identifier);
                string serverInstallPath = await GetRemoteAgentInstallPathAsync(identifier).ConfigureAwait(false);

                return await VerifyZipFileInstallationAsync(localZipFile, serverInstallPath, identifier.Version).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.AgentCommands_Check_Error, identifier.DisplayName);
                return false;
            }
        }

        /// <summary>
        /// Launches &lt;install dir&gt;/&lt;Name&gt;.exe with launchctl, then polls
        /// CheckProcessInitializationAsync every 500 ms until it returns true. The elapsed time is
        /// checked before each poll and counts only from after the launch returns, so with the
        /// 60000 ms default about 120 quick polls fit. A poll already running when the limit passes
        /// still completes. Poll errors are wrapped in MessagingException, but the timeout itself
        /// escapes as TimeoutException because it is thrown outside the inner try.
        /// </summary>
        public override async Task StartProcessAsync(AgentInfo identifier, int port, int timeout = 60000, StartOptions options = null)
        {
            // Start on remote device by launchctl utility
            string serverExeFile = await GetRemoteAgentExeFileAsync(identifier).ConfigureAwait(false);
            var processInformation = await this.commands.StartProcessWithLaunchCtlAsync(serverExeFile, port, developerMode, timeout, options ?? StartOptions.Default).ConfigureAwait(false);

            tracer.Verbose(Resources.AgentCommands_Starting, serverExeFile, processInformation.SessionId);

            //Check if agent is running on server
            bool agentInitialized = false;
            var agentTimer = new Stopwatch();
            try
            {
                agentTimer.Start();
                do
                {
                    if (agentTimer.ElapsedMilliseconds >= timeout)
                    {
                        throw new TimeoutException(string.Format(Resources.AgentCommands_StartAgent_Timeout, identifier.Name, timeout));
                    }

                    try
                    {
                        agentInitialized = await CheckProcessInitializationAsync(processInformation, serverExeFile).ConfigureAwait(false);

                        if (!agentInitialized)
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is MessagingException) { throw; }
                        throw new MessagingException(ex.Message,ex);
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
        /// Looks for the executable path of the agent's own version; errors are traced and return
        /// false.
        /// </summary>
        public async Task<bool> CheckAgentRunnigAsync(AgentInfo agent)
        {
            try
            {
                string serverExeFile = await GetRemoteAgentExeFileAsync(agent).ConfigureAwait(false);

                return await CheckRemoteProcessRunningAsync(serverExeFile).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.AgentCommands_Check_Run, agent.DisplayName);
                return false;
            }
        }

        /// <summary>
        /// Checks for '&lt;exe path&gt; &lt;port&gt;' built from the given version, so the port
        /// argument becomes part of the text passed to CheckRemoteProcessRunningAsync; errors
        /// return false.
        /// </summary>
        public async Task<bool> CheckAgentRunnigAsync(AgentInfo agent, int port, string version)
        {
            try
            {
                string serverExeFile = await GetRemoteAgentExeFileAsync(agent, port, version).ConfigureAwait(false);

                return await CheckRemoteProcessRunningAsync(serverExeFile).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                tracer.Error(ex, Resources.AgentCommands_Check_Run, agent.DisplayName);
                return false;
            }
        }

        public async Task<string> GetRemoteAgentInstallPathAsync(AgentInfo agentInfo, string version)
        {
            var serverAgentsPath = await GetRemoteAgentsInstallPathAsync().ConfigureAwait(false);

            // Path.Combine uses backslashes on Windows, so the result is converted to Unix
            // separators for the remote host.
            return PlatformPath.GetPathForUnix(Path.Combine(serverAgentsPath, agentInfo.Name, version));
        }

        private async Task<string> GetRemoteAgentsInstallPathAsync()
        {
            var homeDirectory = await this.commands.GetHomeDirectoryAsync().ConfigureAwait(false);

            var serverAgentsPath = Path.Combine(MessagingContext.GetXmaPath(homeDirectory), "Agents");
            return PlatformPath.GetPathForUnix(serverAgentsPath);
        }

        private Task<string> GetRemoteAgentInstallPathAsync(AgentInfo agentInfo)
        {
            return GetRemoteAgentInstallPathAsync(agentInfo, agentInfo.Version);
        }

        private Task<string> GetRemoteAgentExeFileAsync(AgentInfo agentInfo)
        {
            return GetRemoteAgentExeFileAsync(agentInfo, agentInfo.Version);
        }

        private async Task<string> GetRemoteAgentExeFileAsync(AgentInfo agentInfo, string version)
        {
            string installDir = await GetRemoteAgentInstallPathAsync(agentInfo, version).ConfigureAwait(false);
            return PlatformPath.GetPathForUnix(Path.Combine(installDir, agentInfo.Name + ".exe"));
        }

        private Task<string> GetRemoteAgentExeFileAsync(AgentInfo agentInfo, int port)
        {
            return GetRemoteAgentExeFileAsync(agentInfo, port, agentInfo.Version);
        }

        private async Task<string> GetRemoteAgentExeFileAsync(AgentInfo agentInfo, int port, string version)
        {
            string installDir = await GetRemoteAgentExeFileAsync(agentInfo, version).ConfigureAwait(false);
            // Despite the name, returns the executable path followed by a space and the port, for
            // example '.../Name.exe 50000'. That is a command line rather than a file.
            return installDir + " " + port;
        }

        private string GetRemoteAgentTempPath(AgentInfo agentInfo)
        {
            // A new GUID on each call gives every install its own temp folder, for example
            // /tmp/Name-1.0-<guid>, so repeated installs of one version never share it.
            return "/tmp/" + agentInfo.Name + "-" + agentInfo.Version + "-" + System.Guid.NewGuid();
        }

        private string GetLocalAgentZipFile(AgentInfo agent)
        {
            return GetFilePath(ZipPath, agent.Name + ".zip");
        }
    }
}
