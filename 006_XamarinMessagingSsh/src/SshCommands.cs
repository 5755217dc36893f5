/*
 * Builds shell command lines for a remote Mac host and runs them through the injected
 * ISshCommandRunner, turning each SshCommand into a trimmed string, a success flag or an
 * exception. Paths are converted with PlatformPath.GetPathForUnix and escaped for double quotes
 * before they are spliced into commands. The home directory, the mono executable and the md5 tool
 * are each probed on first use and cached in instance fields, so later calls skip the probe. Many
 * helpers start from GetHomeDirectoryAsync and create a missing directory before returning its
 * path. Launching through launchctl chains these steps: it builds names and folders, uploads a
 * generated plist, touches the log files, then loads the plist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Xamarin.Messaging.Ssh.Exceptions;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// The cached fields are written without locking, so two concurrent first calls can both run
	/// the same probe before either stores its answer.
	/// </summary>
	public class SshCommands : ISshCommands
	{
		/// <summary>
		/// Performs every remote action and the plist upload; this class only composes command text
		/// and interprets the results.
		/// </summary>
		private readonly ISshCommandRunner commandRunner;
		/// <summary>
		/// Cached answer of printenv HOME. A null or empty value counts as not yet probed, so an
		/// empty answer is probed again on the next call.
		/// </summary>
		private string serverHomeDirectory;
		/// <summary>
		/// Set by GetMonoDirectoryAsync to the first candidate whose --version succeeds. It stays
		/// empty when probing fails, so the next call probes again.
		/// </summary>
		private string serverMonoDirectory;
		/// <summary>
		/// Either "md5" or "md5sum", chosen once by GetMd5ToolAsync; the checksum command builders
		/// branch on this value.
		/// </summary>
		private string serverMd5Tool;

		private static readonly ITracer tracer = Tracer.Get<SshCommands> ();

		public SshCommands (ISshCommandRunner commandRunner)
		{
			this.commandRunner = commandRunner;
		}

		/// <summary>
		/// Prefixes sudo unless the text already starts with it, then appends an echo of a marker
		/// so the end of output can be recognised on the shell stream. For example, "ls /x" becomes
		/// "sudo ls /x; echo xma-command-end".
		/// </summary>
		public IObservable<string> RunSudoCommandAsync (string commandText, System.Security.SecureString password)
		{
			string commandEndFlag= "xma-command-end";
			if (!commandText.StartsWith ("sudo")) {
				commandText = string.Format ("sudo {0}", commandText);
			}

			commandText = string.Format ("{0}; echo {1}", commandText, commandEndFlag);

			// A single buffer is shared by every read; each read's byte count x selects how much
			// of it to decode, so stale bytes past x are ignored.
			byte[] buffer = new byte[1024];

			// The observable is cold: the sudo shell is started once per subscription, and
			// starting failures reach the observer through the catch below.
			return Observable.Create<string> ((observer) => {
				try {
					var shell = commandRunner.ExecuteSudoCommand (commandText, password);

					// Repeat re-subscribes to FromAsync after each read completes, so the stream
					// reads chunk after chunk until TakeWhile stops it.
					var readStreamOutput = Observable.Repeat (
						Observable.FromAsync (() => shell.ReadAsync (buffer, 0, buffer.Length))
						.Select (x => Encoding.UTF8.GetString (buffer.Take (x).ToArray ()))
					).TakeWhile ((output) => {
						// TakeWhile stops at the chunk holding the marker and does not pass that
						// chunk on, so its text before the marker has to be emitted here.
						bool isEndFlag = output.Contains (commandEndFlag);

						if (isEndFlag) {
							// With RemoveEmptyEntries, a chunk "done\nxma-command-end\n" splits
							// into "done\n" and "\n", and the first entry trims to "done". Any
							// text after the marker in that chunk is dropped.
							var data = output.Split (new string[] { commandEndFlag }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault ();
							observer.OnNext (data.Trim ());
						}

						return !isEndFlag;
					}).Subscribe ((output) => {
						// Chunks that are empty or only whitespace are skipped; the others are
						// trimmed before they are emitted.
						if (!String.IsNullOrWhiteSpace (output)) {
							observer.OnNext (output.Trim ());
						}
					}, (ex) => {
						observer.OnError (ex);
					}, () => {
						// On completion the marker itself is emitted as a final value, giving
						// subscribers a distinct end item before OnCompleted.
						observer.OnNext (commandEndFlag);
						observer.OnCompleted ();
					});

					// Disposing the subscription disposes both the shell stream and the read loop.
					return new CompositeDisposable{ shell, readStreamOutput };
				} catch (Exception ex) {
					observer.OnError (ex);
					return Disposable.Empty;
				}
			});
		}

		/// <summary>
		/// Runs through the runner's bash variant. After ThrowIfError has checked the command,
		/// GetCommandResult returns the trimmed output, or empty when the command did not succeed
		/// or printed nothing, and disposes the command.
		/// </summary>
		public async Task<string> RunBashCommandAsync (string commandText, bool logError = true)
		{
			SshCommand command = await commandRunner.ExecuteBashCommandAsync (commandText, logError)
				.ConfigureAwait (false);
			command.ThrowIfError ();
			return GetCommandResult (command);
		}

		/// <summary>
		/// Same flow as RunBashCommandAsync, but through ExecuteCommandAsync instead of the bash
		/// variant.
		/// </summary>
		public async Task<string> RunCommandAsync (string commandText, bool logError = true)
		{
			SshCommand command = await commandRunner.ExecuteCommandAsync (commandText, logError)
				.ConfigureAwait (false);
			command.ThrowIfError ();
			return GetCommandResult (command);
		}

		/// <summary>
		/// Never calls ThrowIfError and turns logging off, so a failed command yields false.
		/// Exceptions raised by the runner itself still propagate.
		/// </summary>
		public async Task<bool> TryRunCommandAsync (string commandText)
		{
			SshCommand command = await commandRunner.ExecuteCommandAsync (commandText, false)
				.ConfigureAwait (false);
			bool succeeded = command.Succeeded ();
			command.Dispose ();
			return succeeded;
		}

		/// <summary>
		/// Splits the find output on every character of Environment.NewLine; RemoveEmptyEntries
		/// drops the blanks that "\r\n" would produce. An empty listing gives an empty list.
		/// </summary>
		public async Task<IEnumerable<string>> EnumerateFilesAsync (string directory, string filter) {
			string commandText = GetFindFilesCommandText (directory, filter);
			string result = await RunBashCommandAsync (commandText).ConfigureAwait (false);
			return result.Split (Environment.NewLine.ToCharArray (), StringSplitOptions.RemoveEmptyEntries).ToList ();
		}

		/// <summary>
		/// Returns only the digest, because the command text strips the file name from the tool's
		/// output.
		/// </summary>
		public async Task<string> GetFileChecksumAsync (string file)
		{
			string commandText = await GetFileChecksumCommandTextAsync (file)
				.ConfigureAwait (false);
			return await RunBashCommandAsync (commandText).ConfigureAwait (false);
		}

		/// <summary>
		/// Returns one digest per line, in the order find lists the files.
		/// </summary>
		public async Task<string> GetDirectoryChecksumAsync (string directory)
		{
			string commandText = await GetDirectoryChecksumCommandTextAsync (directory)
				.ConfigureAwait (false);
			return await RunBashCommandAsync (commandText).ConfigureAwait (false);
		}

		/// <summary>
		/// Existence is judged by whether ls succeeds, so both this method and FileExistsAsync
		/// return true for a file or a directory alike. A blank path returns false without any
		/// remote call.
		/// </summary>
		public async Task<bool> DirectoryExistsAsync (string path)
		{
			string commandText = GetLsCommandText (path);
			if (string.IsNullOrWhiteSpace (commandText)) {
				return false;
			}

			return await TryRunCommandAsync (commandText).ConfigureAwait (false);
		}

		public async Task<bool> FileExistsAsync (string file)
		{
			string commandText = GetLsCommandText (file);
			if (string.IsNullOrWhiteSpace (commandText)) {
				return false;
			}

			return await TryRunCommandAsync (commandText).ConfigureAwait (false);
		}

		/// <summary>
		/// The Try variants return false on failure; the plain variants go through RunCommandAsync
		/// and its ThrowIfError.
		/// </summary>
		public async Task<bool> TryCopyFileAsync (string source, string destination)
		{
			string commandText = GetCopyFileCommandText (source, destination);
			return await TryRunCommandAsync (commandText).ConfigureAwait (false);
		}

		public async Task CopyFileAsync (string source, string destination)
		{
			string commandText = GetCopyFileCommandText (source, destination);
			await RunCommandAsync (commandText).ConfigureAwait (false);
		}

		public async Task<bool> TryCopyDirectoryAsync (string source, string destination)
		{
			string commandText = GetCopyDirectoryCommandText (source, destination);
			return await TryRunCommandAsync (commandText).ConfigureAwait (false);
		}

		public async Task CopyDirectoryAsync (string source, string destination)
		{
			string commandText = GetCopyDirectoryCommandText (source, destination);
			await RunCommandAsync (commandText).ConfigureAwait (false);
		}

		/// <summary>
		/// mkdir -p creates any missing parents and succeeds when the directory already exists.
		/// </summary>
		public async Task CreateDirectoryAsync (string path)
		{
			string commandText = string.Format ("mkdir -p \"{0}\"", EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (path)));
			await RunCommandAsync (commandText).ConfigureAwait (false);
		}

		/// <summary>
		/// Logging of a failure is turned off, but RunCommandAsync still calls ThrowIfError on the
		/// result.
		/// </summary>
		public async Task DeleteDirectoryAsync (string path)
		{
			string commandText = string.Format ("rm -R \"{0}\"", EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (path)));
			await RunCommandAsync (commandText, false).ConfigureAwait (false);
		}

		public async Task DeleteFileAsync (string file)
		{
			string commandText = string.Format ("rm \"{0}\"", EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (file)));
			await RunCommandAsync (commandText, false).ConfigureAwait (false);
		}

		/// <summary>
		/// The first non-empty answer is cached for the rest of this instance's life.
		/// </summary>
		public async Task<string> GetHomeDirectoryAsync ()
		{
			if (!string.IsNullOrEmpty(serverHomeDirectory))
				return serverHomeDirectory;

			const string commandText = "printenv HOME";
			serverHomeDirectory = await RunCommandAsync (commandText).ConfigureAwait (false);
			return serverHomeDirectory;
		}

		/// <summary>
		/// unzip -o overwrites existing files without prompting.
		/// </summary>
		public async Task UnzipAsync (string file, string destinationFolder)
		{
			string commandText = string.Format ("unzip -o \"{0}\" -d \"{1}\"", EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (file)), EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (destinationFolder)));
			await RunCommandAsync (commandText).ConfigureAwait (false);	
		}

		/// <summary>
		/// The path is only escaped; unlike the other file commands, it is not passed through
		/// GetPathForUnix.
		/// </summary>
		public async Task OpenAsync (string file)
		{
			string commandText = string.Format ("open \"{0}\"", EscapeForDoubleQuotes (file));
			await RunCommandAsync (commandText).ConfigureAwait (false);
		}

		/// <summary>
		/// The variable name is inserted as given; only the value is escaped inside double quotes.
		/// </summary>
		public async Task SetEnvVarAsync (string var, string value)
		{
			string commandText = string.Format ("export {0}=\"{1}\"", var, EscapeForDoubleQuotes (value));
			await RunBashCommandAsync (commandText).ConfigureAwait (false);
		}

		public async Task UnsetEnvVarAsync (string var)
		{
			string commandText = string.Format ("unset {0}", var);
			await RunBashCommandAsync (commandText).ConfigureAwait (false);
		}

		/// <summary>
		/// Resolves, creating where missing, the per-launch base folder, the home directory and the
		/// logs folder. It then builds the plist, which also probes mono, uploads it as app.plist,
		/// touches both log files and loads the plist. The returned info carries the session id and
		/// the output log path.
		/// </summary>
		public async Task<LaunchCtlProcessInformation> StartProcessWithLaunchCtlAsync (string exeFile, int port, bool developerMode, int timeout, StartOptions options)
		{
			// Guid's default text is five hyphen-separated hex groups, so the session id is the
			// first group of 8 hex characters.
			string sessionId = Guid.NewGuid ().ToString ().Split ('-').First ();

			string appName = GetAppName (exeFile, options);
			string baseDirectory = await GetBaseDirectoryAsync (exeFile, options)
				.ConfigureAwait (false);
			string homeDirectory = await GetHomeDirectoryAsync ()
				.ConfigureAwait (false);
			string logsDirectory = await GetLogsDirectoryAsync ()
				.ConfigureAwait (false);
			// Standard output goes to output.log in the per-launch /tmp folder, and standard error
			// goes to "<appName>.stderr.log" in the shared logs folder.
			string outputFileName = GetOutputFileName (baseDirectory);
			string errorFileName = GetErrorFileName (logsDirectory, appName);

			Stream content = await CreatePListAsync (appName, exeFile, port, developerMode, outputFileName, errorFileName, sessionId, options)
				.ConfigureAwait (false);

			string plistFile = string.Format ("{0}/{1}", baseDirectory, "app.plist");
			commandRunner.Upload (content, plistFile);

			// The log files are created before the job is loaded, so both paths exist from the
			// start.
			await RunCommandAsync (string.Format ("touch {0}", outputFileName))
				.ConfigureAwait (false);
			await RunCommandAsync (string.Format ("touch {0}", errorFileName))
				.ConfigureAwait (false);

			try {
				// -S Aqua loads the job into the graphical login session type. A
				// UserNotLoggedInException is logged with the user name and rethrown unchanged.
				await RunCommandAsync (string.Format ("launchctl load -S Aqua {0}", plistFile))
						.ConfigureAwait (false);
				return new LaunchCtlProcessInformation (sessionId, outputFileName, this);
			} catch (UserNotLoggedInException) {
				// The user name is the last path segment of the home directory; for example,
				// "/Users/builder" gives "builder".
				string userName = homeDirectory.Split ("/".ToCharArray ()).Last ();
				tracer.Error (Properties.Strings.SshCommands.CouldNotStartProcessBecauseUserIsNotLoggedIn (userName));
				throw;
			}
		}

		/// <summary>
		/// Any exception, including the mono-not-found SshCommandException, is reported as false.
		/// </summary>
		public async Task<bool> IsMonoInstalledAsync ()
		{
			try {
				string result = await GetMonoDirectoryAsync ()
					.ConfigureAwait (false);
				return !string.IsNullOrEmpty (result);
			} catch {
				return false;
			}
		}

		public async Task StartProcessWithMonoAsync (string exeFile, int debugPort = -1, bool runAsRoot = false, string envVars = null)
		{
			string homeDirectory = await GetHomeDirectoryAsync ()
				.ConfigureAwait (false);

			string monoCommand = await GetMonoDirectoryAsync ()
				.ConfigureAwait (false);

			try {
				var command = string.Empty;

				if (debugPort > 0) {
					command = string.Format("{0} --debug --debugger-agent=transport=dt_socket,address=127.0.0.1:{1} \"{2}\"", monoCommand, debugPort, EscapeForDoubleQuotes (exeFile));
				} else {
					command = string.Format("{0} \"{1}\"", monoCommand, EscapeForDoubleQuotes (exeFile));
				}

				if (!string.IsNullOrEmpty(envVars)) {
					command = string.Format("{0} {1}", envVars, command);
				}

				if (runAsRoot) {
					command = string.Format ("sudo {0}", command);
				}

				await RunCommandAsync (command)
					.ConfigureAwait (false);
			
			} catch (UserNotLoggedInException) {
				string userName = homeDirectory.Split ("/".ToCharArray ()).Last ();
				tracer.Error (Properties.Strings.SshCommands.CouldNotStartProcessBecauseUserIsNotLoggedIn (userName));
				throw;
			}
		}

		/// <summary>
		/// Generates a 2048-bit RSA key pair quietly on the host under a GUID file name in the keys
		/// temp folder, then downloads both halves to the local paths. A null passphrase becomes -N
		/// "", which yields an unencrypted key.
		/// </summary>
		public async Task GenerateSshKeysAsync (IMessagingScpClient scpClient, string publicKeyFile,
			string privateKeyFile, System.Security.SecureString passPhrase = null)
		{
			string sshTempServerPath = await GetSshTempServerPathAsync ()
				.ConfigureAwait (false);
			
			string serverKeyFilename = string.Format ("{0}/{1}", sshTempServerPath, Guid.NewGuid ());
			string commandText = string.Format (
				"ssh-keygen -b 2048 -t rsa -f {0} -q -N \"{1}\"", 
				serverKeyFilename,
				passPhrase == null ? string.Empty : EscapeForDoubleQuotes (passPhrase.ToUnsecureString ())
			);

			SshCommand result = await commandRunner.ExecuteCommandAsync (commandText)
				.ConfigureAwait (false);
			// Failure text includes the command's stderr when there is any; otherwise the generic
			// message is used.
			if (!result.Succeeded ()) {
				string message = string.IsNullOrEmpty (result.Error) ? 
					Ssh.Properties.Resources.SshCommands_SshKeysGenerationFailed : 
					String.Format (Ssh.Properties.Resources.SshCommands_SshKeysGenerationFailedDetailed, result.Error);

				throw new SshKeysGenerationException (message);
			}

			// Only the private key's local folder is created here; publicKeyFile's folder must
			// already exist.
			if (!Directory.Exists (Path.GetDirectoryName (privateKeyFile))) {
				Directory.CreateDirectory (Path.GetDirectoryName (privateKeyFile));
			}

			// Download failures are wrapped so callers see a single exception type for the whole
			// generation step.
			try {
				scpClient.Download (serverKeyFilename, new FileInfo (privateKeyFile));
				scpClient.Download (serverKeyFilename + ".pub", new FileInfo (publicKeyFile));
			} catch (Exception ex) {
				throw new SshKeysGenerationException (Ssh.Properties.Resources.SshCommands_SshKeysGenerationFailed, ex);
			}
		}

		/// <summary>
		/// Greps authorized_keys for the whole trimmed public key text; any output counts as
		/// present. When authorized_keys is missing, grep prints nothing to stdout, so the result
		/// is false.
		/// </summary>
		public async Task<bool> HasAuthorizedKeyAsync (string publicKeyFile, IMessagingScpClient scpClient)
		{
			string publicKeyFileContent = File.ReadAllText (publicKeyFile).Trim ();
			string sshServerPath = await GetSshServerPathAsync ().ConfigureAwait (false);

			string commandText = string.Format (
				"grep \"{0}\" {1}/authorized_keys",
				EscapeForDoubleQuotes (publicKeyFileContent), sshServerPath
			);

			SshCommand result = await commandRunner.ExecuteCommandAsync (commandText)
				.ConfigureAwait (false);
			return !string.IsNullOrEmpty (result.Result);
		}

		/// <summary>
		/// Uploads the local public key under a GUID name in the keys temp folder, then appends it
		/// with cat &gt;&gt;, which creates authorized_keys if it is absent. No duplicate check is
		/// made here; HasAuthorizedKeyAsync is the separate check.
		/// </summary>
		public async Task AddAuthorizedKeyAsync (string publicKeyFile, IMessagingScpClient scpClient)
		{
			string sshTempServerPath = await GetSshTempServerPathAsync ().ConfigureAwait (false);

			string serverKeyFilename = string.Format ("{0}/{1}", sshTempServerPath, Guid.NewGuid ());
			try {
				scpClient.Upload (new FileInfo (publicKeyFile), serverKeyFilename);
			} catch (Exception ex) {
				throw new SshKeysGenerationException (Ssh.Properties.Resources.SshCommands_SshKeysGenerationFailed, ex);
			}

			string sshServerPath = await GetSshServerPathAsync ().ConfigureAwait (false);

			SshCommand result = await commandRunner.ExecuteCommandAsync (
				string.Format ("cat {0} >> {1}/authorized_keys", serverKeyFilename, sshServerPath)
			).ConfigureAwait (false);
			if (!result.Succeeded ()) {
				string errorMessage = string.IsNullOrEmpty (result.Error) ? string.Empty : result.Error;
				string message = string.IsNullOrEmpty (errorMessage) ? Ssh.Properties.Resources.SshCommands_SshKeysGenerationFailed : 
					String.Format (Ssh.Properties.Resources.SshCommands_SshKeysGenerationFailedDetailed, errorMessage);

				throw new SshKeysGenerationException (message);
			}
		}

		/// <summary>
		/// Rewrites authorized_keys without the lines containing the key. If the file is absent,
		/// the script does nothing and succeeds.
		/// </summary>
		public async Task RemoveAuthorizedKeyAsync (string publicKeyFile, IMessagingScpClient scpClient)
		{
			string publicKeyFileContent = File.ReadAllText (publicKeyFile).Trim ();

			string sshServerPath = await GetSshServerPathAsync ().ConfigureAwait (false);

			StringBuilder commandTextBuilder = new StringBuilder ();
			commandTextBuilder.AppendFormat ("if test -f {0}/authorized_keys; ", sshServerPath);
			// grep -v exits 0 when lines are kept and 1 when none are. In both cases the filtered copy
			// replaces authorized_keys; on a grep error the else branch just removes the temp file.
			// So if every line matches the key, authorized_keys ends up empty.
			commandTextBuilder.AppendFormat ("then grep -v \"{0}\" {1}/authorized_keys > ~/.ssh/tmp; if test $? -le 1; ", EscapeForDoubleQuotes (publicKeyFileContent), sshServerPath);
			commandTextBuilder.AppendFormat ("then cat {0}/tmp > {0}/authorized_keys && rm {0}/tmp; ", sshServerPath);
			commandTextBuilder.AppendFormat ("else rm {0}/tmp; ", sshServerPath);
			commandTextBuilder.Append ("fi; fi");
			SshCommand result = await commandRunner.ExecuteBashCommandAsync (
				commandTextBuilder.ToString ()
			).ConfigureAwait (false);
			if (!result.Succeeded ()) {
				string errorMessage = string.IsNullOrEmpty (result.Error) ? string.Empty : result.Error;
				string message = string.IsNullOrEmpty (errorMessage) ? Ssh.Properties.Resources.SshCommands_SshKeysRemovalFailed : 
					String.Format (Ssh.Properties.Resources.SshCommands_SshKeysRemovalFailedDetailed, errorMessage);

				// Removal failures are raised as SshKeysGenerationException, carrying the removal
				// message.
				throw new SshKeysGenerationException (message);
			}
		}

		/// <summary>
		/// Tries "mono64" before "mono", with five candidates each, and caches the first that
		/// works. When both fail, it logs and throws SshCommandException listing all ten candidates
		/// in probing order.
		/// </summary>
		public async Task<string> GetMonoDirectoryAsync()
		{
			if (!string.IsNullOrEmpty(serverMonoDirectory))
				return serverMonoDirectory;

			serverMonoDirectory = await GetMonoDirectoryAsync("mono64").ConfigureAwait(false);

			if (string.IsNullOrEmpty (serverMonoDirectory)) {
				serverMonoDirectory = await GetMonoDirectoryAsync("mono").ConfigureAwait(false);
			}

			if (string.IsNullOrEmpty (serverMonoDirectory)) {
				tracer.Error (Ssh.Properties.Resources.SshCommands_MonoNotFound);
				var mono64Options = await GetMonoProbingOptionsAsync("mono64").ConfigureAwait(false);
				var monoOptions = await GetMonoProbingOptionsAsync("mono").ConfigureAwait(false);
				var monoOptionsString = String.Format(Ssh.Properties.Resources.SshCommands_MonoNotFoundDiagnostics, String.Join(", ", mono64Options.Concat(monoOptions) ));
				tracer.Error(monoOptionsString);
				throw new SshCommandException(monoOptionsString);
			}

			tracer.Info (Ssh.Properties.Resources.SshCommands_MonoFound, serverMonoDirectory);

			return serverMonoDirectory;
		}

		/// <summary>
		/// Returns the first candidate whose "--version" command succeeds, in the order given by
		/// GetMonoProbingOptionsAsync, or null when none does.
		/// </summary>
		private async Task<string> GetMonoDirectoryAsync(string monoIdentifier) {
			string result = null;

			string homeDirectory = await GetHomeDirectoryAsync ()
				.ConfigureAwait (false);
			
			var monoProbingOptions = await GetMonoProbingOptionsAsync(monoIdentifier).ConfigureAwait(false);
			foreach (var monoOption in monoProbingOptions)
			{
				var monoResult = await commandRunner.ExecuteCommandAsync(String.Format("{0} --version", monoOption))
					.ConfigureAwait(false);
				if (monoResult.Succeeded()) {
					result = monoOption;
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Candidates run from the bare name, resolved through the remote PATH, to the fixed system
		/// locations, and last to the runtime folder under the home directory. For "mono", the
		/// second candidate is "/usr/local/bin/mono".
		/// </summary>
		private async Task<IEnumerable<string>> GetMonoProbingOptionsAsync(string monoIdentifier)
		{
			string homeDirectory = await GetHomeDirectoryAsync ()
				.ConfigureAwait (false);
			return new [] {
				monoIdentifier,
				String.Format("/usr/local/bin/{0}", monoIdentifier),
				String.Format("/usr/bin/{0}", monoIdentifier),
				String.Format("/Library/Frameworks/Mono.framework/Versions/Current/bin/{0}", monoIdentifier),
				PlatformPath.GetPathForUnix(Path.Combine (MessagingContext.GetXmaMonoRuntimePath (homeDirectory), "bin", monoIdentifier))
			};
		}

		/// <summary>
		/// Disposes the command, so callers must read everything they need from it before this
		/// call.
		/// </summary>
		private string GetCommandResult (SshCommand command)
		{
			string commandResult = (command.Succeeded () && !string.IsNullOrEmpty (command.Result)) ? command.Result.Trim () : string.Empty;
			command.Dispose ();
			return commandResult;
		}

		/// <summary>
		/// The filter is a grep regular expression matched against each full path line, not a glob;
		/// for example, "\.dll" keeps the paths that contain ".dll".
		/// </summary>
		private string GetFindFilesCommandText (string directory, string filter)
		{
			string result = string.Format ("find \"{0}\" -type f", EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (directory)));

			if (!string.IsNullOrEmpty (filter)) {
				result += " | grep \"" + EscapeForDoubleQuotes (filter) + "\"";
			}

			return result;
		}

		/// <summary>
		/// md5 -q prints only the digest. md5sum prints "digest  path", so cut keeps the first
		/// space-separated field.
		/// </summary>
		private async Task<string> GetFileChecksumCommandTextAsync (string file)
		{
			string md5Tool = await GetMd5ToolAsync ()
				.ConfigureAwait (false);

			if (md5Tool == "md5") {
				return string.Format ("{0} -q \"{1}\"", md5Tool, EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (file)));
			} else {
				return string.Format ("{0} \"{1}\" | cut -d \" \" -f 1", md5Tool, EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (file)));
			}
		}

		private async Task<string> GetDirectoryChecksumCommandTextAsync (string directory)
		{
			// Makes sure the path ends with a slash; for example, "/a/b" becomes "/a/b/".
			if (!directory.EndsWith("/")) {
				directory += "/";
			}

			string md5Tool = await GetMd5ToolAsync ()
				.ConfigureAwait (false);

			if (md5Tool == "md5") {
				return string.Format ("find \"{0}\" -type f | while read line ; do {1} -q \"$line\" ; done", EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (directory)), md5Tool);
			} else {
				// The doubled braces are string.Format escapes and yield a single-brace awk
				// program; the first field of each md5sum line is the digest.
				return string.Format ("find \"{0}\" -type f | while read line ; do {1} \"$line\" | awk \"{{ print \\$1 }}\" ; done", EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (directory)), md5Tool);
			}
		}

		/// <summary>
		/// An empty return value tells the existence checks to answer false without running
		/// anything.
		/// </summary>
		private string GetLsCommandText (string path)
		{
			if (string.IsNullOrWhiteSpace (path)) {
				return string.Empty;
			}
			string directoryPath = PlatformPath.GetPathForUnix (path);
			return "ls \"" + EscapeForDoubleQuotes (directoryPath) + "\"";
		}

		/// <summary>
		/// Probes "md5" first with type -p, and the first tool that yields output wins. If neither
		/// is found, nothing is cached and SshCommandException is thrown, so a later call probes
		/// again.
		/// </summary>
		private async Task<string> GetMd5ToolAsync ()
		{
			if (!string.IsNullOrEmpty(serverMd5Tool))
				return serverMd5Tool;
				
			string[] md5Options = new string[] { "md5", "md5sum" };

			foreach (var option in md5Options) {
				SshCommand command = await commandRunner.ExecuteCommandAsync(string.Format("type -p {0}", option))
					.ConfigureAwait (false);

				if (!string.IsNullOrEmpty(GetCommandResult(command))) {
					serverMd5Tool = option;
					break;
				}
			}

			if (string.IsNullOrEmpty (serverMd5Tool)) {
				string exceptionText = Ssh.Properties.Strings.SshCommands.Md5NotFound (string.Join (", ", md5Options));
				tracer.Error (exceptionText);
				throw new SshCommandException (exceptionText);
			}

			return serverMd5Tool;
		}

		/// <summary>
		/// cp -f overwrites an existing destination file.
		/// </summary>
		private string GetCopyFileCommandText (string source, string destination)
		{
			return string.Format ("cp -f \"{0}\" \"{1}\"",
				EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (source)), EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (destination))
			);
		}

		/// <summary>
		/// If the destination is an existing directory, cp -r copies the source inside it rather
		/// than replacing it.
		/// </summary>
		private string GetCopyDirectoryCommandText (string source, string destination)
		{
			return string.Format ("cp -r \"{0}\" \"{1}\"",
				EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (source)), EscapeForDoubleQuotes (PlatformPath.GetPathForUnix (destination))
			);
		}

		/// <summary>
		/// Fills slots {0} to {4} of the resource template with the mono path, app name, output
		/// log, error log and the newline-joined parameter elements.
		/// </summary>
		private async Task<Stream> CreatePListAsync (string appName, string exeFile, int port, bool developerMode, string outputFileName, string errorFileName, string sessionId, StartOptions options = null)
		{
			string monoDirectory = await GetMonoDirectoryAsync ()
				.ConfigureAwait (false);

			IEnumerable<string> parameters = GetParameters (exeFile, port, developerMode, sessionId, options);

			return new MemoryStream (Encoding.UTF8.GetBytes (string.Format (
				Ssh.Properties.Resources.SshCommands_ConfigurablePList,
				monoDirectory, appName, outputFileName, errorFileName, 
				string.Join(Environment.NewLine, parameters)
			)));
		}

		/// <summary>
		/// The order is --debug, exe path, -port, option args, -sessionId, -culture, then
		/// -developerMode=true when requested. For example, "/x/A.exe" on port 5000 without options
		/// gives --debug, /x/A.exe, -port=5000, -sessionId=…, -culture=en-US.
		/// </summary>
		private IEnumerable<string> GetParameters (string exeFile, int port, bool developerMode, string sessionId, StartOptions options = null)
		{
			var parameters = new List<string> ();
			parameters.Add (PListStringOf ("--debug"));

			parameters.Add (PListStringOf (exeFile));
			parameters.Add (PListStringOf (string.Format ("-port={0}", port.ToString ())));

			if (options != null) {
				parameters.AddRange (options.ToArgs ().Select (arg => PListStringOf(arg)));
			}

			parameters.Add (PListStringOf (string.Format ("-sessionId={0}", sessionId)));
			parameters.Add (PListStringOf (string.Format ("-culture={0}", Thread.CurrentThread.CurrentUICulture.Name)));

			if (developerMode) {
				parameters.Add (PListStringOf ("-developerMode=true"));
			}
			return parameters;
		}

		/// <summary>
		/// Wraps one argument as a plist string element; the text is inserted as is.
		/// </summary>
		private string PListStringOf(string parameter)
		{
			return string.Format ("<string>{0}</string>", parameter);
		}

		/// <summary>
		/// Escapes the four characters that keep a special meaning inside sh double quotes.
		/// Backslash comes first so the backslashes added later are not doubled again; for example,
		/// a"b$c becomes a\"b\$c. A null or empty value is returned unchanged.
		/// </summary>
		private static string EscapeForDoubleQuotes (string value)
		{
			if (string.IsNullOrEmpty (value)) {
				return value;
			}

			return value.Replace ("\\", "\\\\").Replace ("\"", "\\\"").Replace ("$", "\\$").Replace ("`", "\\`");
		}

		/// <summary>
		/// Returns the keys temp folder under the home directory, creating it on the host if it is
		/// missing.
		/// </summary>
		private async Task<string> GetSshTempServerPathAsync ()
		{
			string homeDirectory = await GetHomeDirectoryAsync ()
				.ConfigureAwait (false);
			string sshKeysTempPath = PlatformPath.GetPathForUnix (MessagingContext.GetXmaKeysPath (homeDirectory));

			bool directoryExists = await DirectoryExistsAsync (sshKeysTempPath)
				.ConfigureAwait (false);
			if (!directoryExists) {
				await CreateDirectoryAsync (sshKeysTempPath).ConfigureAwait (false);
			}

			return sshKeysTempPath;
		}

		/// <summary>
		/// Returns home/.ssh in Unix form, creating it on the host if it is missing.
		/// </summary>
		private async Task<string> GetSshServerPathAsync ()
		{
			string homeDirectory = await GetHomeDirectoryAsync ()
				.ConfigureAwait (false);
			string sshKeysPath = PlatformPath.GetPathForUnix (Path.Combine (homeDirectory, ".ssh"));

			bool directoryExists = await DirectoryExistsAsync (sshKeysPath)
				.ConfigureAwait (false);
			if (!directoryExists) {
				await CreateDirectoryAsync (sshKeysPath).ConfigureAwait (false);
			}

			return sshKeysPath;
		}

		/// <summary>
		/// Builds "formattedDate.id.exeName", for example "&lt;date&gt;.&lt;id&gt;.Agent" for
		/// "/x/Agent.exe". options must not be null here.
		/// </summary>
		private string GetAppName (string exeFile, StartOptions options)
		{
			string formattedDate = options.GetFormattedDateTime ();
			string appId = options.Id;
			string appFilename = Path.GetFileNameWithoutExtension (exeFile);
			string result = string.Format ("{0}.{1}.{2}", formattedDate, appId, appFilename);
			return result;
		}

		/// <summary>
		/// The per-launch folder lives under /tmp and is named from the lowercased app name; it is
		/// created if it is missing.
		/// </summary>
		private async Task<string> GetBaseDirectoryAsync (string exeFile, StartOptions options)
		{
			string appName = GetAppName (exeFile, options);

			string baseDirectory = string.Format ("/tmp/com.xamarin.{0}", appName.ToLowerInvariant ());

			bool directoryExists = await DirectoryExistsAsync (baseDirectory)
				.ConfigureAwait (false);
			if (!directoryExists) {
				await CreateDirectoryAsync (baseDirectory).ConfigureAwait (false);
			}

			return baseDirectory;
		}

		/// <summary>
		/// Returns the shared logs folder under the home directory, creating it if it is missing;
		/// the error log of every launch is written here.
		/// </summary>
		private async Task<string> GetLogsDirectoryAsync ()
		{
			string homeDirectory = await GetHomeDirectoryAsync ()
				.ConfigureAwait (false);
			string logsDirectory = PlatformPath.GetPathForUnix (MessagingContext.GetXmaLogsPath (homeDirectory, null));

			bool directoryExists = await DirectoryExistsAsync (logsDirectory)
				.ConfigureAwait (false);
			if (!directoryExists) {
				await CreateDirectoryAsync (logsDirectory).ConfigureAwait (false);
			}

			return logsDirectory;
		}

		private string GetOutputFileName (string baseDirectory)
		{
			return string.Format ("{0}/{1}", baseDirectory, "output.log");
		}

		private string GetErrorFileName (string logsDirectory, string appName)
		{
			return string.Format ("{0}/{1}", logsDirectory, string.Format ("{0}.stderr.log", appName));
		}
	}
}
