/*
 * Installs, verifies, probes and starts one remote agent per AgentInfo over SSH, building on
 * helpers inherited from XmaCommands. Each remote location is derived from the home directory: the
 * install lives at home/XmaPath/Agents/<Name>/<Version>, and the executable is <Name>.exe inside
 * it. The local source archive is <Name>.zip under ZipPath. The install, check and verify methods
 * log any exception and return false. StartAgentAsync instead lets failures escape as
 * MessagingException or TimeoutException.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Messaging.Ssh.Properties;
using Renci.SshNet;
using System.IO;
using Xamarin.Messaging.Exceptions;
using System.Diagnostics;


namespace Xamarin.Messaging.Ssh
{
	public class AgentCommands : XmaCommands
	{
		static readonly ITracer tracer = Tracer.Get<AgentCommands> ();

		public AgentCommands (ISshCommandRunner runner, ISshCommands commands, IMessagingFileManager fileManager, bool developerMode)
			: base (runner, commands, fileManager, developerMode)
		{
			// ZipPath defaults to the folder holding this assembly. Reassign it before installing
			// or verifying to use archives elsewhere.
			ZipPath = Path.GetDirectoryName (typeof(AgentCommands).Assembly.Location);
		}

		public string ZipPath {
			get;
			set;
		}

		/// <summary>
		/// Gathers the local archive, a unique remote temp name and the version folder, then passes
		/// them to the inherited InstallAsync. A failure, including one while reading the home
		/// directory, is logged and returned as false.
		/// </summary>
		public async Task<bool> InstallAgentAsync (AgentInfo agent)
		{
			try {
				var localZipFile = GetLocalAgentZipFile (agent);
				var agentZipFile = GetAgentZipFile (agent);
				var serverInstallPath = await GetAgentPathAsync (agent).ConfigureAwait (false);
				return await InstallAsync (localZipFile, agentZipFile, serverInstallPath, agent.Version, agent.DisplayName).ConfigureAwait (false);
			} catch (Exception ex) {
				tracer.Error (ex, Resources.AgentCommands_Install_Error, agent.DisplayName);
				return false;
			}
		}

		public async Task<bool> CheckAgentInstalledAsync (AgentInfo agent)
		{
			try {
				var verified = await VerifyAllInstalledFilesAsync (agent).ConfigureAwait (false);
				return verified;
			} catch (Exception ex) {
				tracer.Error (ex, Resources.AgentCommands_Check_Error, agent.DisplayName);
				return false;
			}
		}

		/// <summary>
		/// Passes the executable path alone to the running check. The overload below adds the port,
		/// so the text it matches differs.
		/// </summary>
		public async Task<bool> CheckAgentRunnigAsync (AgentInfo agent)
		{
			try {
				var exeFile = await GetAgentExeFileAsync (agent).ConfigureAwait (false);
				return await CheckRemoteProcessRunningAsync (exeFile).ConfigureAwait (false);
			} catch (Exception ex) {
				tracer.Error (ex, Resources.AgentCommands_Check_Run, agent.DisplayName);
				return false;
			}
		}

		/// <summary>
		/// The version argument lets a caller probe a version other than agent.Version. The text
		/// checked is "&lt;path&gt;/&lt;Name&gt;.exe &lt;port&gt;".
		/// </summary>
		public async Task<bool> CheckAgentRunnigAsync (AgentInfo agent, int port, string version)
		{
			try {
				var exeFile = await GetAgentExeFileAsync (agent, port, version).ConfigureAwait (false);
				return await CheckRemoteProcessRunningAsync (exeFile).ConfigureAwait (false);
			} catch (Exception ex) {
				tracer.Error (ex, Resources.AgentCommands_Check_Run, agent.DisplayName);
				return false;
			}
		}

		/// <summary>
		/// The process is started with the port and developer mode, then initialization is polled
		/// every 500 ms until it reports true. The timeout is in milliseconds and is used twice:
		/// once for the start call and again as the polling budget. The stopwatch starts only after
		/// the start call returns, so the total wait can exceed the timeout. With 60000, polling
		/// throws TimeoutException once 60000 ms have passed since the start returned.
		/// </summary>
		public async Task StartAgentAsync (AgentInfo agent, int port, int timeout = 60000, StartOptions options = null)
		{
			var agentExeFile = await GetAgentExeFileAsync (agent).ConfigureAwait (false);

			var sessionId = await commands.StartProcessAsync (agentExeFile, port, developerMode, timeout, options ?? StartOptions.Default).ConfigureAwait (false);

			tracer.Verbose (Resources.AgentCommands_Starting, agentExeFile, sessionId);

			var agentInitialized = false;
			var agentTimer = new System.Diagnostics.Stopwatch ();
			try {
				agentTimer.Start ();
				do {
					// The timeout is checked before every probe, so a timeout of 0 or less throws
					// before any probe runs. This throw sits outside the inner catch and escapes
					// unwrapped.
					if (agentTimer.ElapsedMilliseconds >= timeout) {
						throw new TimeoutException (string.Format (Resources.AgentCommands_StartAgent_Timeout, agent.Name, timeout));
					}

					try {
						agentInitialized = await CheckProcessInitializationAsync (sessionId, agentExeFile, options ?? StartOptions.Default).ConfigureAwait (false);
						if (!agentInitialized) {
							await Task.Delay (TimeSpan.FromMilliseconds (500)).ConfigureAwait (false);
						}
					} catch (Exception e) {
						// A MessagingException passes through unchanged. Any other probe failure
						// is wrapped, so callers of this loop deal with MessagingException,
						// besides the timeout.
						if (e is MessagingException)
							throw;
						throw new MessagingException (e.Message, e);
					}
				} while (!agentInitialized);
			} finally {
				agentTimer.Stop ();
			}
			return;
		}

		/// <summary>
		/// Joins the agents root, Name and version with forward slashes, because the path is used
		/// on the remote Unix host.
		/// </summary>
		public async Task<string> GetAgentPathAsync (AgentInfo agentInfo, string version)
		{
			var agentPaths = await GetAgentsPathAsync ().ConfigureAwait (false);
			return agentPaths + "/" + agentInfo.Name + "/" + version;
		}

		/// <summary>
		/// Compares the local archive with the remote folder for agent.Version. It is virtual so a
		/// subclass can replace the check, and errors are logged and become false.
		/// </summary>
		protected virtual async Task<bool> VerifyAllInstalledFilesAsync (AgentInfo agent)
		{
			try {
				var zipFile = GetLocalAgentZipFile (agent);
				var agentPath = await GetAgentPathAsync (agent).ConfigureAwait (false);
				return await VerifyInstallationAsync (zipFile, agentPath, agent.Version).ConfigureAwait (false);
			} catch (Exception ex) {
				tracer.Error (ex, Resources.AgentCommands_Verify_Error, agent.DisplayName);
				return false;
			}
		}

		async Task<string> GetAgentsPathAsync ()
		{
			var homeFolder = await commands.GetHomeDirectoryAsync ().ConfigureAwait (false);
			// Path.Combine joins with the local separator, which is a backslash on Windows. The
			// result goes through PlatformPath.GetPathForUnix before later code appends "/"
			// segments.
			var agentsPath = Path.Combine (homeFolder, MessagingConstants.XmaPath, "Agents");
			return PlatformPath.GetPathForUnix (agentsPath);
		}

		Task<string> GetAgentPathAsync (AgentInfo agentInfo)
		{
			return GetAgentPathAsync (agentInfo, agentInfo.Version);
		}

		Task<string> GetAgentExeFileAsync (AgentInfo agentInfo)
		{
			return GetAgentExeFileAsync (agentInfo, agentInfo.Version);
		}

		async Task<string> GetAgentExeFileAsync (AgentInfo agentInfo, string version)
		{
			var agentPath = await GetAgentPathAsync (agentInfo, version).ConfigureAwait (false);
			return agentPath + "/" + agentInfo.Name + ".exe";
		}

		Task<string> GetAgentExeFileAsync (AgentInfo agentInfo, int port)
		{
			return GetAgentExeFileAsync (agentInfo, port, agentInfo.Version);
		}

		async Task<string> GetAgentExeFileAsync (AgentInfo agentInfo, int port, string version)
		{
			var agentPath = await GetAgentExeFileAsync (agentInfo, version).ConfigureAwait (false);
			return agentPath + " " + port;
		}

		string GetAgentZipFile (AgentInfo agentInfo)
		{
			// A fresh Guid gives every upload its own temp name, for example
			// /tmp/<Name>-<Version>-<guid>.zip, so repeated installs never reuse one archive path.
			return "/tmp/" + agentInfo.Name + "-" + agentInfo.Version + "-" + Guid.NewGuid () + ".zip";
		}

		string GetLocalAgentZipFile (AgentInfo agent)
		{
			return GetFilePath (ZipPath, agent.Name + ".zip");
		}
	}
}
