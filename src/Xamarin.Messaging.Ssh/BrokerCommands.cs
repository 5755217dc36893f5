/*
 * Installs, verifies, probes and starts the single remote broker over SSH, using helpers inherited
 * from XmaCommands. Versions sit side by side under home/XmaPath/Broker/<version>, with
 * <BrokerInfo.Name>.exe inside. The local source archive is always <BrokerInfo.Name>.zip under
 * ZipPath. Install and check methods log errors and return false, while StartBrokerAsync throws.
 * Default version arguments equal ThisAssembly's Version text.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Messaging.Ssh.Properties;
using Xamarin.Messaging.Exceptions;
using System.Diagnostics;

namespace Xamarin.Messaging.Ssh
{
	public class BrokerCommands : XmaCommands
	{
		static readonly ITracer tracer = Tracer.Get<BrokerCommands> ();

		public BrokerCommands (ISshCommandRunner runner, ISshCommands commands, IMessagingFileManager fileManager, bool developerMode) 
			: base (runner, commands, fileManager, developerMode)
		{
			// ZipPath defaults to this assembly's folder and can be reassigned before installing
			// or verifying.
			ZipPath = Path.GetDirectoryName (typeof(BrokerCommands).Assembly.Location);
		}

		public string ZipPath {
			get;
			set;
		}

		/// <summary>
		/// The version picks the remote folder and the temp archive name only. The same local
		/// archive is uploaded whatever the version, and progress is reported as "Broker
		/// &lt;version&gt;".
		/// </summary>
		public async Task<bool> InstallBrokerAsync (string version)
		{
			try {
				var localZipFile = GetLocalBrokerZipFile ();
				var brokerZipFile = GetBrokerZipFile (version);
				var serverInstallPath = await GetBrokerPathAsync (version).ConfigureAwait (false);
                return await InstallAsync (localZipFile, brokerZipFile, serverInstallPath, version, "Broker " + version).ConfigureAwait (false);
			} catch (Exception ex) {
				tracer.Error (ex, Resources.BrokerCommands_Install_Error);
				return false;
			}
		}

		public async Task<bool> CheckBrokerInstalledAsync (string version = "99.1.0.543")
		{
			try {
				var verified = await VerifyAllInstalledFilesAsync (version).ConfigureAwait (false);
				return verified;
			} catch (Exception ex) {
				tracer.Error (ex, Resources.BrokerCommands_Check_Error);
				return false;
			}
		}

		/// <summary>
		/// Checks for "&lt;path&gt;/&lt;BrokerInfo.Name&gt;.exe &lt;port&gt;". For example, port
		/// 50000 gives ".../&lt;version&gt;/&lt;Name&gt;.exe 50000".
		/// </summary>
		public async Task<bool> CheckBrokerRunningAsync (int port, string version = "99.1.0.543")
		{
			try {
				var exeFile = await GetBrokerExeFileAsync (version, port).ConfigureAwait (false);
				return await CheckRemoteProcessRunningAsync (exeFile).ConfigureAwait (false);
			} catch (Exception ex) {
				tracer.Error (ex, Resources.BrokerCommands_Check_Run);
				return false;
			}
		}

		/// <summary>
		/// The timeout here is in milliseconds. ConnectionSettings.StartProcessTimeoutSecs is in
		/// seconds, and its default of 60 corresponds to this 60000. The start call receives the
		/// timeout too, and polling counts its own budget from when that call returns.
		/// </summary>
		public async Task StartBrokerAsync (int port, string version = "99.1.0.543", int timeout = 60000, StartOptions options = null)
		{
			var brokerExeFile = await GetBrokerExeFileAsync (version).ConfigureAwait (false);

			var sessionId = await commands.StartProcessAsync (brokerExeFile, port, developerMode, timeout, options ?? StartOptions.Default).ConfigureAwait (false);

			tracer.Verbose (Resources.BrokerCommands_Starting, brokerExeFile, sessionId);

			var brokerInitialized = false;
			var brokerTimer = new System.Diagnostics.Stopwatch ();
			try {
				brokerTimer.Start ();
				do {
					// Checked before each probe, so a timeout of 0 or less fails at once. This
					// TimeoutException is thrown outside the inner try and is not wrapped.
					if (brokerTimer.ElapsedMilliseconds >= timeout) {
						throw new TimeoutException (string.Format (Resources.BrokerCommands_StartBroker_Timeout, timeout));
					}

					try {
						brokerInitialized = await CheckProcessInitializationAsync (sessionId, brokerExeFile, options ?? StartOptions.Default).ConfigureAwait (false);
						if (!brokerInitialized) {
							await Task.Delay (TimeSpan.FromMilliseconds (500)).ConfigureAwait (false);
						}
					} catch (Exception e) {
						// Non-messaging errors from the probe are rewrapped with the same message,
						// so callers see MessagingException.
						if (e is MessagingException)
							throw;
						throw new MessagingException (e.Message, e);
					}
				} while (!brokerInitialized);
			} finally {
				brokerTimer.Stop ();
			}
			return;
		}

		/// <summary>
		/// Virtual so a subclass can replace the check. Any error, including a failed
		/// home-directory lookup, becomes false.
		/// </summary>
		protected async virtual Task<bool> VerifyAllInstalledFilesAsync (string version)
		{
			try {
				var zipFile = GetLocalBrokerZipFile ();
				var brokerPath = await GetBrokerPathAsync (version).ConfigureAwait (false);
				return await VerifyInstallationAsync (zipFile, brokerPath, version).ConfigureAwait (false);
			} catch (Exception ex) {
				tracer.Error (ex, Resources.BrokerCommands_Verify_Error);
				return false;
			}
		}

		async Task<string> GetBrokersPathAsync ()
		{
			var homeFolder = await commands.GetHomeDirectoryAsync ().ConfigureAwait (false);
			// Joined with the local separator, then converted with PlatformPath.GetPathForUnix
			// before "/" segments are appended.
			var brokersPath = Path.Combine (homeFolder, MessagingConstants.XmaPath, "Broker");
			return PlatformPath.GetPathForUnix (brokersPath);
		}

		async Task<string> GetBrokerPathAsync (string version)
		{
			var brokersPath = await GetBrokersPathAsync ().ConfigureAwait (false);
			return brokersPath + "/" + version;
		}

		async Task<string> GetBrokerExeFileAsync (string version)
		{
			var brokerPath = await GetBrokerPathAsync (version).ConfigureAwait (false);
			return brokerPath + "/" + BrokerInfo.Name + ".exe";
		}

		async Task<string> GetBrokerExeFileAsync (string version, int port)
		{
			var brokerPath = await GetBrokerPathAsync (version).ConfigureAwait (false);
			return brokerPath + "/" + BrokerInfo.Name + ".exe " + port;
		}

		string GetBrokerZipFile (string version)
		{
			// The Guid keeps each upload's temp archive name distinct, for example
			// /tmp/<BrokerInfo.Name>-<version>-<guid>.zip.
			return "/tmp/" + BrokerInfo.Name + "-" + version + "-" + Guid.NewGuid () + ".zip";
		}

		string GetLocalBrokerZipFile ()
		{
			return GetFilePath (ZipPath, BrokerInfo.Name + ".zip");
		}
	}
}
