/*
 * Builds shell command strings for file-system, checksum, process-launch and SSH-key operations
 * and runs them on a remote host through the injected ISshCommandRunner. Most public operations
 * come as a sync and async pair that share one private Get...CommandText builder. That text then
 * goes either through the RunCommand/RunBashCommand helpers, which call ThrowIfError, or straight
 * to the runner, where Succeeded turns the outcome into a bool. Most paths are converted with
 * PlatformPath.GetPathForUnix and wrapped in QuoteForShell. The remote home directory is fetched
 * once and cached in a field that the SSH-key, logs and launch helpers share. StartProcessAsync
 * joins these steps: it prepares the remote directories, uploads a generated launchd plist and
 * loads it with launchctl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Renci.SshNet;

using Xamarin.Messaging.Ssh.Exceptions;

namespace Xamarin.Messaging.Ssh
{
	public class SshCommands : ISshCommands
	{
		static readonly ITracer tracer = Tracer.Get<SshCommands>();

		/// <summary>
		/// Cached output of `printenv HOME`. Null or empty means it has not been fetched yet, so an
		/// empty reply from the server leads to a new query on every later call.
		/// </summary>
		string serverHomeDirectory;
		ISshCommandRunner commandRunner;

		public SshCommands(ISshCommandRunner commandRunner)
		{
			this.commandRunner = commandRunner;
		}

		public ISshCommandRunner Runner
		{
			get { return commandRunner; }
		}

		/// <summary>
		/// This is an iterator, so nothing runs until enumeration starts, and an exception from
		/// RunBashCommand appears on the first MoveNext rather than at the call. The output is
		/// split on each newline character with empty entries removed, so "a\r\nb\n" yields "a" and
		/// "b".
		/// </summary>
		public IEnumerable<string> EnumerateFiles(string directory, string filter)
		{
			var commandText = GetFindCommandText(directory, filter);

			// The find command should throw an exception if the absolute directory is not found
			var command = RunBashCommand(commandText);

			// The find command should return the empty string, if the directory is empty
			foreach(var item in command.Result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
			{
				yield return item;
			}
		}

		/// <summary>
		/// Unlike EnumerateFiles, this runs eagerly and copies the lines into a List, so errors
		/// surface when the task is awaited.
		/// </summary>
		public async Task<IEnumerable<string>> EnumerateFilesAsync(string directory, string filter)
		{
			var commandText = GetFindCommandText(directory, filter);

			// The find command should throw an exception if the absolute directory is not found
			var command = await RunBashCommandAsync(commandText).ConfigureAwait(false);

			// The find command should return the empty string, if the directory is empty
			var result = command.Result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			return result.ToList();
		}

		/// <summary>
		/// `md5 -q` prints only the hash. GetCommandResult trims it and gives an empty string if
		/// the command did not succeed or printed nothing.
		/// </summary>
		public string GetFileChecksum(string file)
		{
			// Full path is required
			var commandText = GetFileChecksumCommandText(file);

			var command = RunCommand(commandText);
			return GetCommandResult(command);
		}

		public async Task<string> GetFileChecksumAsync(string file)
		{
			var commandText = GetFileChecksumCommandText(file);

			var command = await RunCommandAsync(commandText).ConfigureAwait(false);
			return GetCommandResult(command);
		}

		/// <summary>
		/// The text contains a pipe and a while loop, so it goes through the bash entry point. The
		/// result is one md5 hash per line, in the order find lists the files, trimmed only at the
		/// ends.
		/// </summary>
		public string GetDirectoryChecksum(string directory)
		{
			string commandText = GetDirectoryChecksumCommandText(directory);

			var command = RunBashCommand(commandText);
			return GetCommandResult(command);
		}

		public async Task<string> GetDirectoryChecksumAsync(string directory)
		{
			string commandText = GetDirectoryChecksumCommandText(directory);

			var command = await RunBashCommandAsync(commandText).ConfigureAwait(false);
			return GetCommandResult(command);
		}

		/// <summary>
		/// `ls` succeeds for any existing path, so this also returns true for a regular file.
		/// ThrowIfError is not called; Succeeded decides the bool.
		/// </summary>
		public bool DirectoryExists(string path)
		{
			var commandText = GetLsCommandText(path);
			// A null, empty or whitespace path gives an empty command text and returns false
			// without contacting the server.
			if (string.IsNullOrWhiteSpace(commandText))
			{
				return false;
			}

			var command = commandRunner.ExecuteCommand(commandText, false);
			return command.Succeeded();
		}

		public async Task<bool> DirectoryExistsAsync(string path)
		{
			var commandText = GetLsCommandText(path);
			if (string.IsNullOrWhiteSpace(commandText))
			{
				return false;
			}

			var command = await commandRunner.ExecuteCommandAsync(commandText, false).ConfigureAwait(false);
			return command.Succeeded();
		}

		public bool FileExists(string file)
		{
			var commandText = GetLsCommandText(file);
			if (string.IsNullOrWhiteSpace(commandText))
			{
				return false;
			}

			var command = commandRunner.ExecuteCommand(commandText, false);
			return command.Succeeded();
		}

		public async Task<bool> FileExistsAsync(string file)
		{
			var commandText = GetLsCommandText(file);
			if (string.IsNullOrWhiteSpace(commandText))
			{
				return false;
			}

			var command = await commandRunner.ExecuteCommandAsync(commandText, false).ConfigureAwait(false);
			return command.Succeeded();
		}

		/// <summary>
		/// `cp -f` overwrites an existing destination. Failure is reported as false through
		/// Succeeded rather than through ThrowIfError.
		/// </summary>
		public bool TryCopyFile(string source, string destination)
		{
			var commandText = GetCopyFileCommandText(source, destination);

			var command = commandRunner.ExecuteCommand(commandText, false);
			return command.Succeeded();
		}

		public async Task<bool> TryCopyFileAsync(string source, string destination)
		{
			var commandText = GetCopyFileCommandText(source, destination);

			var command = await commandRunner.ExecuteCommandAsync(commandText, false).ConfigureAwait(false);
			return command.Succeeded();
		}

		/// <summary>
		/// The paths are quoted but not passed through PlatformPath.GetPathForUnix, so callers
		/// supply paths already in Unix form. Failure goes through ThrowIfError in RunCommandAsync.
		/// </summary>
		public async Task CopyFileAsync(string source, string destination)
		{
			var commandText = $"cp -f {QuoteForShell(source)} {QuoteForShell(destination)}";

			await RunCommandAsync(commandText).ConfigureAwait(false);
		}

		/// <summary>
		/// `mkdir -p` creates any missing parents and does not fail when the directory already
		/// exists.
		/// </summary>
		public void CreateDirectory(string path)
		{
			var commandText = GetCreateDirectoryCommandText(path);

			RunCommand(commandText);
		}

		public async Task CreateDirectoryAsync(string path)
		{
			var commandText = GetCreateDirectoryCommandText(path);

			await RunCommandAsync(commandText).ConfigureAwait(false);
		}

		/// <summary>
		/// `rm -R` deletes the whole tree. logError is false, but the result still passes through
		/// ThrowIfError.
		/// </summary>
		public void DeleteDirectory(string path)
		{
			var commandText = GetDeleteDirectoryCommandText(path);

			RunCommand(commandText, false);
		}

		public async Task DeleteDirectoryAsync(string path)
		{
			var commandText = GetDeleteDirectoryCommandText(path);

			await RunCommandAsync(commandText, false).ConfigureAwait(false);
		}

		public void DeleteFile(string file)
		{
			var commandText = GetDeleteFileCommandText(file);

			RunCommand(commandText, false);
		}

		public async Task DeleteFileAsync(string file)
		{
			var commandText = GetDeleteFileCommandText(file);

			await RunCommandAsync(commandText, false).ConfigureAwait(false);
		}

		/// <summary>
		/// The value is queried once per instance. Later calls return the cached field, and
		/// GetHomeDirectoryAsync fills the same field.
		/// </summary>
		public string GetHomeDirectory()
		{
			if (string.IsNullOrEmpty(serverHomeDirectory))
			{
				var commandText = GetHomeDirectoryCommandText();

				var command = RunCommand(commandText);
				serverHomeDirectory = GetCommandResult(command);
			}

			return serverHomeDirectory;
		}

		public async Task<string> GetHomeDirectoryAsync()
		{
			if (string.IsNullOrEmpty(serverHomeDirectory))
			{
				var commandText = GetHomeDirectoryCommandText();

				var command = await RunCommandAsync(commandText).ConfigureAwait(false);
				serverHomeDirectory = GetCommandResult(command);
			}

			return serverHomeDirectory;
		}

		/// <summary>
		/// Probes the candidates in order, and the first one whose `ls` prints anything wins. For
		/// example, if /usr/bin/mono64 is absent, `ls` fails, GetCommandResult gives "", and the
		/// framework path is tried next. If none is found, the empty string comes from
		/// MonoNotFound.
		/// </summary>
		public string GetMonoDirectory()
		{
			var knownDirectories = GetMonoKnownDirectories();

			foreach(var directory in knownDirectories)
			{
				var command = commandRunner.ExecuteCommand(string.Format("ls {0}", directory), false);
				if (!string.IsNullOrEmpty(GetCommandResult(command)))
				{
					return directory;
				}
			}

			return MonoNotFound(knownDirectories);
		}

		public async Task<string> GetMonoDirectoryAsync()
		{
			var knownDirectories = GetMonoKnownDirectories();

			foreach(var directory in knownDirectories)
			{
				var command = await commandRunner.ExecuteCommandAsync(string.Format("ls {0}", directory), false).ConfigureAwait(false);
				if (!string.IsNullOrEmpty(GetCommandResult(command)))
				{
					return directory;
				}
			}

			return MonoNotFound(knownDirectories);
		}

		public void Unzip(string file, string destinationFolder)
		{
			var commandText = GetUnzipCommandText(file, destinationFolder);

			RunCommand(commandText);
		}

		public async Task UnzipAsync(string file, string destinationFolder)
		{
			var commandText = GetUnzipCommandText(file, destinationFolder);

			await RunCommandAsync(commandText).ConfigureAwait(false);
		}

		/// <summary>
		/// The int is printed in decimal, so callers pass the octal digits as a decimal number: 755
		/// produces `chmod 755 'file'`.
		/// </summary>
		public async Task ChmodAsync(string file, int mod)
		{
			var commandText = $"chmod {mod} {QuoteForShell(file)}";

			await RunCommandAsync(commandText).ConfigureAwait(false);
		}

		public async Task<string> StartProcessAsync(string exeFile, int port, bool developerMode, int timeout, StartOptions options)
		{
			// Keeps only the first hyphen-separated group of a new GUID, eight hex characters such
			// as "3f2a9c1e". The same value goes into the plist arguments and is returned to the
			// caller.
			var sessionId = Guid.NewGuid().ToString().Split('-').First();
			var appName = GetAppName(exeFile, options);
			// The base directory lives under /tmp and receives the plist and output.log. The
			// stderr log goes under the home logs directory instead.
			var baseDirectory = await GetBaseDirectoryAsync(exeFile, options).ConfigureAwait(false);
			var homeDirectory = await GetHomeDirectoryAsync().ConfigureAwait(false);
			var logsDirectory = await GetLogsDirectoryAsync().ConfigureAwait(false);
			var outputFileName = GetOutputFileName(baseDirectory);
			var errorFileName = GetErrorFileName(logsDirectory, appName);

			// Generate the plist file
			Stream plistStream = await CreatePListAsync(appName, exeFile, port, developerMode, outputFileName, errorFileName, sessionId, options).ConfigureAwait(false);

			// Create the plist file and launch the app
			var plistFile = $"{baseDirectory}/app.plist";
			// The plist must be on the server before `launchctl load` reads it, so the upload
			// comes before the touch and launch steps.
			commandRunner.Upload(plistStream, plistFile);

			// HACKY: monotouch gets confused when reading from output file if its not created in advance
			await RunCommandAsync($"touch {QuoteForShell(outputFileName)}").ConfigureAwait(false);
			await RunCommandAsync($"touch {QuoteForShell(errorFileName)}").ConfigureAwait(false);

			SshCommand launchCommand = null;
			try
			{
				// `-S Aqua` loads the job into the GUI login session type of launchd. This is the
				// step whose failure is caught below as UserNotLoggedInException.
				launchCommand = await RunCommandAsync($"launchctl load -S Aqua {QuoteForShell(plistFile)}").ConfigureAwait(false);
				return sessionId;
			}
			catch (UserNotLoggedInException)
			{
				// Takes the last path segment of the home directory as the user name, so
				// "/Users/dev" gives "dev". The bare `throw` then rethrows the original exception.
				var userName = homeDirectory.Split("/".ToCharArray()).Last();
				tracer.Error(Properties.Strings.SshCommands.CouldNotStartProcessBecauseUserIsNotLoggedIn(userName));
				throw;
			}
			finally
			{
				// launchCommand is still null if RunCommandAsync threw, hence the null-conditional
				// dispose.
				launchCommand?.Dispose();
			}
		}

		/// <summary>
		/// Rebuilds the base directory from exeFile and options, so the options must give the same
		/// formatted date and Id as in StartProcessAsync. Otherwise a new, empty directory is
		/// created and `cat` finds no output.log.
		/// </summary>
		public async Task<string> QueryProcessOutputAsync(string exeFile, StartOptions options)
		{
			var baseDirectory = await GetBaseDirectoryAsync(exeFile, options).ConfigureAwait(false);
			var outputFileName = GetOutputFileName(baseDirectory);

			// Retrieve the content from the console output
			var output = await RunCommandAsync($"cat {QuoteForShell(outputFileName)}").ConfigureAwait(false);

			return output.Result;
		}

		/// <summary>
		/// `whereis` prints the xcodebuild path followed by a newline, which TrimEnd strips before
		/// the path is quoted and run.
		/// </summary>
		public async Task<bool> CheckXcodeLicenseAsync()
		{
			var command = await commandRunner.ExecuteCommandAsync("whereis xcodebuild", true).ConfigureAwait(false);
			if (!command.Succeeded())
			{
				return false;
			}

			var xcodebuild = command.Result.TrimEnd(Environment.NewLine.ToCharArray());

			try
			{
				// Command will fail if the license agreement hasn't been accepted yet for the computer
				await RunCommandAsync($"{QuoteForShell(xcodebuild)} -license check").ConfigureAwait(false);
				return true;
			}
			catch (Exception ex)
			{
				// Any failure of the license check, including a thrown exception, is logged and
				// reported as false.
				tracer.Error(ex, Properties.Resources.SshCommands_XcodeLicenseCheck_Error);
				return false;
			}
		}

		/// <summary>
		/// Generate the SSH keys in the Mac and downloads them to the client
		/// </summary>
		/// <param name="scpClient">Messaging SCP client to copy the ssh key file</param>
		/// <param name="publicKeyFile">Public ssh key to generate</param>
		/// <param name="privateKeyFile">Private ssh key to generate</param>
		/// <param name="passPhrase">Optional password to protect the ssh keys</param>
		public async Task GenerateSshKeysAsync(IMessagingScpClient scpClient, string publicKeyFile, string privateKeyFile, SecureString passPhrase = null)
		{
			// The key pair is generated on the server under a GUID-named file in the keys temp
			// directory. A null passphrase becomes QuoteForShell("") = "''", so `-N` receives an
			// empty argument.
			var sshKeysTempPath = await GetSshTempServerPathAsync().ConfigureAwait(false);
			var serverKeyFilename = $"{sshKeysTempPath}/{Guid.NewGuid()}";

			var command = $"ssh-keygen -b 2048 -t rsa -f {QuoteForShell(serverKeyFilename)} -q -N {QuoteForShell(passPhrase == null ? string.Empty : passPhrase.ToUnsecureString())}";
			var result = await commandRunner.ExecuteCommandAsync(command).ConfigureAwait(false);
			if (!result.Succeeded())
			{
				// Uses the detailed message only when the command wrote something to its error
				// output.
				var errorDetail = string.IsNullOrEmpty(result.Error) ? Properties.Resources.SshCommands_SshKeysGenerationFailed : string.Format(Properties.Resources.SshCommands_SshKeysGenerationFailedDetailed, result.Error);

				throw new SshKeysGenerationException(errorDetail);
			}

			var keyFile = new FileInfo(Path.Combine(privateKeyFile));
			// The local target directory must exist before the download writes the private key
			// file.
			if (!Directory.Exists(Path.GetDirectoryName(privateKeyFile)))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(privateKeyFile));
			}

			try
			{
				// The private key is downloaded first, then the file with the ".pub" suffix. Any
				// download failure is wrapped in SshKeysGenerationException.
				scpClient.Download(serverKeyFilename, keyFile);
				scpClient.Download(serverKeyFilename + ".pub", new FileInfo(publicKeyFile));
			}
			catch(Exception ex)
			{
				throw new SshKeysGenerationException(Properties.Resources.SshCommands_SshKeysGenerationFailed, ex);
			}
		}

		/// <summary>
		/// Uses the trimmed local public key text as a grep pattern against the remote
		/// authorized_keys. Any printed match means true. A missing authorized_keys file produces
		/// no standard output and so false.
		/// </summary>
		public async Task<bool> HasAuthorizedKeyAsync(string publicKeyFile, IMessagingScpClient scpClient)
		{
			var publicKeyFileContent = File.ReadAllText(publicKeyFile).Trim();
			var sshKeysPath = await GetSshServerPathAsync().ConfigureAwait(false);
			var commandText = $"grep {QuoteForShell(publicKeyFileContent)} {QuoteForShell(sshKeysPath)}/authorized_keys";
			var result = await commandRunner.ExecuteCommandAsync(commandText).ConfigureAwait(false);
			return !string.IsNullOrEmpty(result.Result);
		}

		/// <summary>
		/// The key is uploaded first. The append runs only if the upload succeeded, because an
		/// upload failure throws before it.
		/// </summary>
		public async Task AddAuthorizedKeyAsync(string publicKeyFile, IMessagingScpClient scpClient)
		{
			// Upload the file in the .sshkeys tempPath folder, and
			// with a random name to prevent downloading the same file
			// twice (this happens when the debugger startup method
			// is called more than once)
			var sshKeysTempPath = await GetSshTempServerPathAsync().ConfigureAwait(false);
			var serverKeyFilename = $"{sshKeysTempPath}/{Guid.NewGuid()}";
			try
			{
				scpClient.Upload(new FileInfo(publicKeyFile), serverKeyFilename);
			}
			catch (Exception ex)
			{
				throw new SshKeysGenerationException(Properties.Resources.SshCommands_SshKeysGenerationFailed, ex);
			}

			var sshKeysPath = await GetSshServerPathAsync().ConfigureAwait(false);
			// `>>` appends the uploaded key to authorized_keys and creates the file if it does not
			// exist.
			var command = await commandRunner.ExecuteCommandAsync($"cat {QuoteForShell(serverKeyFilename)} >> {QuoteForShell(sshKeysPath)}/authorized_keys").ConfigureAwait(false);
			if (!command.Succeeded())
			{
				// Normalizes a null Error to "" so the next line picks between the plain and
				// detailed messages.
				var failureResult = string.IsNullOrEmpty(command.Error) ? string.Empty : command.Error;
				var errorDetail = string.IsNullOrEmpty(failureResult) ? Properties.Resources.SshCommands_SshKeysGenerationFailed : string.Format(Properties.Resources.SshCommands_SshKeysGenerationFailedDetailed, failureResult);

				throw new SshKeysGenerationException(errorDetail);
			}
		}

		public async Task RemoveAuthorizedKeyAsync(string publicKeyFile, IMessagingScpClient scpClient)
		{
			var publicKeyFileContent = File.ReadAllText(publicKeyFile).Trim();
			// Quoted once here. `'.../.ssh'/authorized_keys` still forms one shell word, because
			// adjacent quoted and unquoted parts join.
			var sshKeysPath = QuoteForShell(await GetSshServerPathAsync().ConfigureAwait(false));
			var commandText = new StringBuilder();

			// Script: if authorized_keys exists, grep -v writes every other line to tmp. Exit
			// status 0 (some lines kept) or 1 (none kept, for example the key was the only line)
			// copies tmp back and removes it. Status 2 (error) only removes tmp. Without the file,
			// nothing runs and the script succeeds. `~/.ssh/tmp` and `{sshKeysPath}/tmp` name the
			// same file, because GetSshServerPathAsync builds its path from $HOME and ".ssh".
			commandText.AppendFormat("if test -f {0}/authorized_keys; ", sshKeysPath);
			commandText.AppendFormat("then grep -v {0} {1}/authorized_keys > ~/.ssh/tmp; if test $? -le 1; ", QuoteForShell(publicKeyFileContent), sshKeysPath);
			commandText.AppendFormat("then cat {0}/tmp > {0}/authorized_keys && rm {0}/tmp; ", sshKeysPath);
			commandText.AppendFormat("else rm {0}/tmp; ", sshKeysPath);
			commandText.Append("fi; ");
			commandText.Append("fi");

			// The text is a compound if/then script, so it goes through the runner's bash entry
			// point.
			var command = await commandRunner.ExecuteBashCommandAsync(commandText.ToString()).ConfigureAwait(false);
			if (!command.Succeeded())
			{
				var failureResult = string.IsNullOrEmpty(command.Error) ? string.Empty : command.Error;
				var errorDetail = string.IsNullOrEmpty(failureResult) ?
					Properties.Resources.SshCommands_SshKeysRemovalFailed :
					string.Format(Properties.Resources.SshCommands_SshKeysRemovalFailedDetailed, failureResult);

				throw new SshKeysGenerationException(errorDetail);
			}
		}

		/// <summary>
		/// Used where the command text contains pipes or loops. ThrowIfError runs before the
		/// command is returned.
		/// </summary>
		SshCommand RunBashCommand(string commandText, bool logError = true)
		{
			var command = commandRunner.ExecuteBashCommand(commandText, logError);
			command.ThrowIfError();

			return command;
		}

		async Task<SshCommand> RunBashCommandAsync(string commandText, bool logError = true)
		{
			var command = await commandRunner.ExecuteBashCommandAsync(commandText, logError).ConfigureAwait(false);
			command.ThrowIfError();

			return command;
		}

		/// <summary>
		/// Plain-command counterpart of RunBashCommand. Every throwing public operation above goes
		/// through this or its async twin.
		/// </summary>
		SshCommand RunCommand(string commandText, bool logError = true)
		{
			var command = commandRunner.ExecuteCommand(commandText, logError);
			command.ThrowIfError();

			return command;
		}

		async Task<SshCommand> RunCommandAsync(string commandText, bool logError = true)
		{
			var command = await commandRunner.ExecuteCommandAsync(commandText, logError).ConfigureAwait(false);
			command.ThrowIfError();

			return command;
		}

		/// <summary>
		/// Returns "" for a failed or empty command and otherwise the trimmed text, so "
		/// /Users/dev\n" becomes "/Users/dev".
		/// </summary>
		string GetCommandResult(SshCommand command)
		{
			if (!command.Succeeded() || string.IsNullOrEmpty(command.Result))
			{
				return string.Empty;
			}

			return command.Result.Trim();
		}

		/// <summary>
		/// Logs two errors, one listing every probed path, and returns "" as the not-found value.
		/// CreatePListAsync formats that value into the plist unchanged.
		/// </summary>
		static string MonoNotFound(string[] knownDirectories)
		{
			tracer.Error(Properties.Strings.SshCommands.MonoNotFound);
			tracer.Error(Properties.Strings.SshCommands.MonoNotFoundDiagnostics(string.Join(", ", knownDirectories)));

			return string.Empty;
		}

		/// <summary>
		/// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
		/// quote, reopen), so it's becomes 'it'\''s'. A null value throws NullReferenceException.
		/// </summary>
		static string QuoteForShell(string value)
		{
			return "'" + value.Replace("'", "'\\''") + "'";
		}

		/// <summary>
		/// find lists the directory itself and every descendant, one path per line.
		/// </summary>
		string GetFindCommandText(string directory, string filter)
		{
			string commandText = $"find {QuoteForShell(PlatformPath.GetPathForUnix(directory))}";
			if (!string.IsNullOrEmpty(filter))
			{
				// The filter is appended unquoted, so the shell applies word splitting and
				// globbing to it before grep receives it as a pattern.
				commandText += " | grep " + filter;
			}

			return commandText;
		}

		string GetFileChecksumCommandText(string file)
		{
			return $"md5 -q {QuoteForShell(PlatformPath.GetPathForUnix(file))}";
		}

		string GetDirectoryChecksumCommandText(string directory)
		{
			// Adding / after the directory should make 'find' a bit more
			// efficient time wise since it won't search for links.
			if (!directory.EndsWith("/"))
			{
				// For example, "/a/b" becomes "/a/b/", while "/a/b/" is left unchanged.
				directory += "/";
			}

			// "$line" is double-quoted inside the loop so file names with spaces reach md5 as one
			// argument.
			return $"find {QuoteForShell(PlatformPath.GetPathForUnix(directory))} -type f | while read line ; do md5 -q \"$line\" ; done";
		}

		string GetLsCommandText(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return string.Empty;
			}

			var fullPath = PlatformPath.GetPathForUnix(path);
			return "ls " + QuoteForShell(fullPath);
		}

		string GetCopyFileCommandText(string source, string destination)
		{
			return $"cp -f {QuoteForShell(PlatformPath.GetPathForUnix(source))} {QuoteForShell(PlatformPath.GetPathForUnix(destination))}";
		}

		string GetCreateDirectoryCommandText(string path)
		{
			return $"mkdir -p {QuoteForShell(PlatformPath.GetPathForUnix(path))}";
		}

		string GetDeleteDirectoryCommandText(string path)
		{
			return $"rm -R {QuoteForShell(PlatformPath.GetPathForUnix(path))}";
		}

		string GetDeleteFileCommandText(string file)
		{
			return $"rm {QuoteForShell(PlatformPath.GetPathForUnix(file))}";
		}

		string GetHomeDirectoryCommandText()
		{
			return "printenv HOME";
		}

		/// <summary>
		/// Probe order matters: /usr/bin/mono64 is checked before the framework path.
		/// </summary>
		string[] GetMonoKnownDirectories()
		{
			return new []
			{
				"/usr/bin/mono64",
				"/Library/Frameworks/Mono.framework/Versions/Current/bin/mono64"
			};
		}

		string GetUnzipCommandText(string file, string destinationFolder)
		{
			// `unzip -o` overwrites existing files without prompting, so repeated extraction does
			// not stop for input.
			return $"unzip -o {QuoteForShell(PlatformPath.GetPathForUnix(file))} -d {QuoteForShell(PlatformPath.GetPathForUnix(destinationFolder))}";
		}

		/// <summary>
		/// Fills resource template slots 0 to 4 with the mono path, app name, output log, error log
		/// and the newline-joined &lt;string&gt; arguments. The new MemoryStream starts at position
		/// 0, ready for Upload.
		/// </summary>
		async Task<Stream> CreatePListAsync(string appName, string exeFile, int port, bool developerMode, string outputFileName, string errorFileName, string sessionId, StartOptions options = null)
		{
			var mono = await GetMonoDirectoryAsync().ConfigureAwait(false);
			var parameters = GetParameters(exeFile, port, developerMode, sessionId, options);

			return new MemoryStream(Encoding.UTF8.GetBytes(string.Format(Properties.Resources.SshCommands_ConfigurablePList, mono, appName, outputFileName, errorFileName, string.Join(Environment.NewLine, parameters))));
		}

		/// <summary>
		/// Fixed order: --debug, the exe, -port, any option arguments, -sessionId, -culture, then
		/// -developerMode only when set. For example, port 5000 yields
		/// &lt;string&gt;-port=5000&lt;/string&gt;.
		/// </summary>
		IEnumerable<string> GetParameters(string exeFile, int port, bool developerMode, string sessionId, StartOptions options = null)
		{
			var args = new List<string>();

			args.Add(PListStringOf("--debug"));

			// App file
			args.Add(PListStringOf(exeFile));

			// Port
			args.Add(PListStringOf($"-port={port.ToString()}"));

			if (options != null)
			{
				args.AddRange(options.ToArgs().Select(arg => PListStringOf(arg)));
			}

			// Propagate sessionId to the agent
			args.Add(PListStringOf($"-sessionId={sessionId}"));

			// Add the culture from the command line so that the agent can apply.
			args.Add(PListStringOf($"-culture={Thread.CurrentThread.CurrentUICulture.Name}"));

			if (developerMode)
			{
				// Developer mode
				args.Add(PListStringOf($"-developerMode=true"));
			}

			return args;
		}

		/// <summary>
		/// Wraps the text as-is, with no XML escaping, so characters such as &lt; or &amp; reach
		/// the plist unchanged.
		/// </summary>
		string PListStringOf(string parameter)
		{
			return $"<string>{parameter}</string>";
		}

		/// <summary>
		/// Each call costs an `ls` and possibly a `mkdir -p` over SSH. Path.Combine uses the client
		/// separator, so the result is passed through PlatformPath.GetPathForUnix.
		/// </summary>
		async Task<string> GetSshTempServerPathAsync()
		{
			var homeDirectory = await GetHomeDirectoryAsync().ConfigureAwait(false);
			var sshKeysTempPath = PlatformPath.GetPathForUnix(Path.Combine(homeDirectory, MessagingConstants.XmaKeysPath));
			if (!await DirectoryExistsAsync(sshKeysTempPath).ConfigureAwait(false))
			{
				await CreateDirectoryAsync(sshKeysTempPath).ConfigureAwait(false);
			}

			return sshKeysTempPath;
		}

		/// <summary>
		/// Same pattern as the temp path, for $HOME/.ssh. The key-adding and key-removing commands
		/// rely on this directory existing.
		/// </summary>
		async Task<string> GetSshServerPathAsync()
		{
			var homeDirectory = await GetHomeDirectoryAsync().ConfigureAwait(false);

			var sshKeysPath = PlatformPath.GetPathForUnix(Path.Combine(homeDirectory, ".ssh"));
			if (!await DirectoryExistsAsync(sshKeysPath).ConfigureAwait(false))
			{
				await CreateDirectoryAsync(sshKeysPath).ConfigureAwait(false);
			}

			return sshKeysPath;
		}

		/// <summary>
		/// Joins the date text from options, options.Id and the exe name without extension, so Id
		/// 42 and "/apps/Agent.exe" give "&lt;date&gt;.42.Agent".
		/// </summary>
		string GetAppName(string exeFile, StartOptions options)
		{
			var formattedDate = options.GetFormattedDateTime();
			var appId = options.Id;
			var exe = Path.GetFileNameWithoutExtension(exeFile);
			return $"{formattedDate}.{appId}.{exe}";
		}

		async Task<string> GetBaseDirectoryAsync(string exeFile, StartOptions options)
		{
			var appName = GetAppName(exeFile, options);
			// Lowercases the app name, so the example above becomes
			// "/tmp/com.xamarin.<date>.42.agent".
			var baseDirectory = $"/tmp/com.xamarin.{appName.ToLowerInvariant()}";
			if (!await DirectoryExistsAsync(baseDirectory).ConfigureAwait(false))
			{
				await CreateDirectoryAsync(baseDirectory).ConfigureAwait(false);
			}

			return baseDirectory;
		}

		/// <summary>
		/// Creates the logs directory under home if missing, so the `touch` of the stderr file in
		/// StartProcessAsync has a parent directory.
		/// </summary>
		async Task<string> GetLogsDirectoryAsync()
		{
			var homeDirectory = await GetHomeDirectoryAsync().ConfigureAwait(false);
			var logsDirectory = PlatformPath.GetPathForUnix(Path.Combine(homeDirectory, MessagingConstants.XmaLogsPath));
			if (!await DirectoryExistsAsync(logsDirectory).ConfigureAwait(false))
			{
				await CreateDirectoryAsync(logsDirectory).ConfigureAwait(false);
			}

			return logsDirectory;
		}

		string GetOutputFileName(string baseDirectory)
		{
			return $"{baseDirectory}/output.log";
		}

		/// <summary>
		/// Each app name gets its own stderr file, so separate launches do not share one error log.
		/// </summary>
		string GetErrorFileName(string logsDirectory, string appName)
		{
			return $"{logsDirectory}/{appName}.stderr.log";
		}
	}
}
