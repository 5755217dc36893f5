/*
 * Lets callers drive a remote macOS host through single method calls. Most public methods build a
 * shell command string, usually passing paths through PlatformPath.GetPathForUnix and
 * EscapeForDoubleQuotes, and hand it to the command runner. The result comes back as a string, a
 * bool or an exception: plain commands go through GetCommandResult, while elevated commands stream
 * shell output as an observable until an end marker appears. The home folder, Mono path and MD5
 * tool are looked up once per instance and cached in fields, and many helpers call
 * GetHomeDirectoryAsync first. Starting an agent through launchd needs a plist built from the Mono
 * path and arguments, which is uploaded and loaded after its log files are created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Xamarin.Messaging.Ssh.Exceptions;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
	/// <summary>
	/// Holds per-host state: the cached lookups below are never cleared, so an instance keeps the
	/// answers it got from the host its runner talks to.
	/// </summary>
	public class SshCommands : ISshCommands
	{
		private static readonly ITracer tracer = Tracer.Get<SshCommands>();
		/// <summary>
		/// Marker echoed after each elevated command. Its appearance in the shell output is how the
		/// reader knows the command finished, and it is also sent to subscribers as the last item
		/// before completion.
		/// </summary>
		private static readonly string sudoCommandEndFlag = "xma-end";

		private readonly ISshCommandRunner commandRunner;
		/// <summary>
		/// Cached host answers, filled by the first lookup that yields a non-empty value. An empty
		/// answer is not cached, so the next call asks the host again.
		/// </summary>
		private string serverHomeDirectory;
		private string serverMonoDirectory;
		private string serverMd5Tool;

		public SshCommands(ISshCommandRunner commandRunner)
		{
			this.commandRunner = commandRunner;
		}

		/// <summary>
		/// The shell is opened when this method runs, before any subscription, so every
		/// subscription reads the same shell. Subscribers get trimmed non-blank output chunks, then
		/// the text before the end marker (if any), then the marker, then completion. Errors come
		/// from reads or from a silent shell.
		/// </summary>
		public IObservable<string> RunSudoCommandAsync(string commandText, SecureString password)
		{
			// Example: "ls /x" becomes "sudo ls /x; echo xma-end", so the marker prints only after
			// the command ends.
			var finalCommandText = GetSudoCommandText(commandText);
			var shell = commandRunner.ExecuteSudoCommand(finalCommandText, password);

			return Observable.Create<string>(
				(observer) =>
				{
					try
					{
						var outputStopwatch = new Stopwatch();
						string entireOutput = null;
						string finalOutput = null;

						// Repeat re-runs the single async read indefinitely, so each element is
						// one chunk of at most 1024 bytes; only TakeWhile ends the loop.
						var outputSubscription = Observable.Repeat(Observable.FromAsync(() => ReadShellOutputAsync(shell)))
																.TakeWhile(output =>
																		   {
																			   // The marker is searched in all text so far.
																			   // TakeWhile does not pass on the chunk that holds
																			   // it, which is why that chunk's text before the
																			   // marker is sent here directly.
																			   entireOutput += output;
																			   var shouldContinueReadingShellOutput = ShouldContinueReadingShellOutput(output, entireOutput, outputStopwatch, out finalOutput);

																			   if (!shouldContinueReadingShellOutput &&
																				   !string.IsNullOrEmpty(finalOutput))
																			   {
																				   observer.OnNext(finalOutput);
																			   }

																			   return shouldContinueReadingShellOutput;
																		   })
																.Subscribe(
																		   output =>
																		   {
																			   if (!string.IsNullOrWhiteSpace(output))
																				   observer.OnNext(output.Trim());
																		   },
																		   ex => { observer.OnError(ex); },
																		   () =>
																		   {
																			   // Sending the marker as the last item lets
																			   // subscribers tell a finished command from a stream
																			   // that merely paused.
																			   observer.OnNext(sudoCommandEndFlag);
																			   observer.OnCompleted();
																		   });

						// Disposing the subscription result stops reading and disposes the shell
						// together.
						return new CompositeDisposable(shell, outputSubscription);
					}
					catch (Exception e)
					{
						observer.OnError(e);
						return Disposable.Empty;
					}
				});
		}

		/// <summary>
		/// On failure, ThrowIfError throws. Otherwise the result is the trimmed output, or empty
		/// text when there was none. The command is disposed before returning.
		/// </summary>
		public async Task<string> RunBashCommandAsync(string commandText, bool logError = true)
		{
			var command = await commandRunner.ExecuteBashCommandAsync(commandText, logError).ConfigureAwait(false);
			command.ThrowIfError();
			return GetCommandResult(command);
		}

		public async Task<string> RunCommandAsync(string commandText, bool logError = true)
		{
			var command = await commandRunner.ExecuteCommandAsync(commandText, logError).ConfigureAwait(false);
			command.ThrowIfError();
			return GetCommandResult(command);
		}

		/// <summary>
		/// A failed command gives false rather than an exception, and logging is off because
		/// failure is an expected answer here.
		/// </summary>
		public async Task<bool> TryRunCommandAsync(string commandText)
		{
			var command = await commandRunner.ExecuteCommandAsync(commandText, false).ConfigureAwait(false);
			var result = command.Succeeded();
			command.Dispose();
			return result;
		}

		public async Task<IEnumerable<string>> EnumerateFilesAsync(string directory, string filter)
		{
			var findCommandText = GetFindFilesCommandText(directory, filter);
			var result = await RunBashCommandAsync(findCommandText, logError: true).ConfigureAwait(false);
			// Splits on both CR and LF, dropping empty entries. Example: "a.txt\r\nb.txt\r\n"
			// gives two entries.
			var files = result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
			return files;
		}

		/// <summary>
		/// The tool choice in GetMd5ToolAsync decides the command form, but either way the result
		/// is the bare hash text.
		/// </summary>
		public async Task<string> GetFileChecksumAsync(string file)
		{
			var commandText = await GetFileChecksumCommandTextAsync(file).ConfigureAwait(false);
			return await RunBashCommandAsync(commandText, logError: true).ConfigureAwait(false);
		}

		public async Task<string> GetDirectoryChecksumAsync(string directory)
		{
			var commandText = await GetDirectoryChecksumCommandTextAsync(directory).ConfigureAwait(false);
			return await RunBashCommandAsync(commandText, logError: true).ConfigureAwait(false);
		}

		/// <summary>
		/// A blank path returns false without contacting the host. Otherwise success of ls is the
		/// only test, so this and FileExistsAsync give the same answer for any existing path.
		/// </summary>
		public async Task<bool> DirectoryExistsAsync(string path)
		{
			var commandText = GetLsCommandText(path);
			if (string.IsNullOrWhiteSpace(commandText))
			{
				return false;
			}

			return await TryRunCommandAsync(commandText).ConfigureAwait(false);
		}

		public async Task<bool> FileExistsAsync(string file)
		{
			var commandText = GetLsCommandText(file);
			if (string.IsNullOrWhiteSpace(commandText))
			{
				return false;
			}

			return await TryRunCommandAsync(commandText).ConfigureAwait(false);
		}

		public async Task<bool> TryCopyFileAsync(string source, string destination)
		{
			var commandText = GetCopyFileCommandText(source, destination);
			return await TryRunCommandAsync(commandText).ConfigureAwait(false);
		}

		/// <summary>
		/// cp -f overwrites an existing destination file; a failed copy throws from
		/// RunCommandAsync.
		/// </summary>
		public async Task CopyFileAsync(string source, string destination)
		{
			var commandText = GetCopyFileCommandText(source, destination);
			await RunCommandAsync(commandText, logError: true).ConfigureAwait(false);
		}

		/// <summary>
		/// With cp -r, if the destination folder already exists, the source is copied inside it
		/// rather than replacing it.
		/// </summary>
		public async Task<bool> TryCopyDirectoryAsync(string source, string destination)
		{
			var commandText = GetCopyDirectoryCommandText(source, destination);
			return await TryRunCommandAsync(commandText).ConfigureAwait(false);
		}

		public async Task CopyDirectoryAsync(string source, string destination)
		{
			var commandText = GetCopyDirectoryCommandText(source, destination);
			await RunCommandAsync(commandText, logError: true).ConfigureAwait(false);
		}

		/// <summary>
		/// mkdir -p creates missing parents and succeeds when the folder already exists.
		/// </summary>
		public async Task CreateDirectoryAsync(string path)
		{
			var commandText = $"mkdir -p \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(path))}\"";
			await RunCommandAsync(commandText, logError: true).ConfigureAwait(false);
		}

		/// <summary>
		/// Errors are not logged, but a failed rm still throws from RunCommandAsync.
		/// </summary>
		public async Task DeleteDirectoryAsync(string path)
		{
			var commandText = $"rm -R \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(path))}\"";
			await RunCommandAsync(commandText, logError: false).ConfigureAwait(false);
		}

		public async Task DeleteFileAsync(string file)
		{
			var commandText = $"rm \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(file))}\"";
			await RunCommandAsync(commandText, logError: false).ConfigureAwait(false);
		}

		/// <summary>
		/// Example: printenv HOME returning /Users/builder is kept and reused; the helpers for key,
		/// log and Mono paths all start here.
		/// </summary>
		public async Task<string> GetHomeDirectoryAsync()
		{
			if (!string.IsNullOrEmpty(serverHomeDirectory))
			{
				return serverHomeDirectory;
			}

			var commandText = "printenv HOME";
			serverHomeDirectory = await RunCommandAsync(commandText, true).ConfigureAwait(false);

			return serverHomeDirectory;
		}

		public async Task UnzipAsync(string file, string destinationFolder)
		{
			// With -o, unzip overwrites existing files without asking, so the command never stops
			// at a prompt.
			var commandText = $"unzip -o \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(file))}\" -d \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(destinationFolder))}\"";
			await RunCommandAsync(commandText, logError: true).ConfigureAwait(false);
		}

		public async Task OpenAsync(string file)
		{
			var commandText = $"open \"{EscapeForDoubleQuotes(file)}\"";
			await RunCommandAsync(commandText, logError: true).ConfigureAwait(false);
		}

		/// <summary>
		/// The value is escaped, but the variable name is inserted as given.
		/// </summary>
		public async Task SetEnvVarAsync(string var, string value)
		{
			var commandText = $"export {var}=\"{EscapeForDoubleQuotes(value)}\"";
			await RunBashCommandAsync(commandText, logError: true).ConfigureAwait(false);
		}

		public async Task UnsetEnvVarAsync(string var)
		{
			var commandText = $"unset {var}";
			await RunBashCommandAsync(commandText, logError: true).ConfigureAwait(false);
		}

		/// <summary>
		/// Order matters here. The folders are ensured first, then the plist is uploaded into the
		/// base folder. Both log files are touched so they exist before launchctl loads the job.
		/// The returned info carries the session id and output log path.
		/// </summary>
		public async Task<LaunchCtlProcessInformation> StartProcessWithLaunchCtlAsync(string exeFile, int port, bool developerMode, int timeout, StartOptions options)
		{
			// First group of a new GUID, eight hex digits; for example, 3f2a9c1b-... gives
			// 3f2a9c1b. It reaches the agent as -sessionId.
			var sessionId = Guid.NewGuid().ToString().Split('-').First();
			var appName = GetAppName(exeFile, options);
			var baseDirectory = await GetBaseDirectoryAsync(exeFile, options).ConfigureAwait(false);
			var homeDirectory = await GetHomeDirectoryAsync().ConfigureAwait(false);
			var logsDirectory = await GetLogsDirectoryAsync().ConfigureAwait(false);
			var outputFileName = GetOutputFileName(baseDirectory);
			var errorFileName = GetErrorFileName(logsDirectory, appName);

			var plistStream = await CreatePListAsync(appName, exeFile, port, developerMode, outputFileName, errorFileName, sessionId, options).ConfigureAwait(false);
			// The plist goes into the per-app /tmp folder that GetBaseDirectoryAsync made, as
			// app.plist.
			var plistFile = $"{baseDirectory}/{"app.plist"}";
			commandRunner.Upload(plistStream, plistFile);
			await RunCommandAsync($"touch \"{EscapeForDoubleQuotes(outputFileName)}\"", logError: true).ConfigureAwait(false);
			await RunCommandAsync($"touch \"{EscapeForDoubleQuotes(errorFileName)}\"", logError: true).ConfigureAwait(false);
			try
			{
				// -S Aqua loads the job into the logged-in user's GUI session.
				await RunCommandAsync($"launchctl load -S Aqua \"{EscapeForDoubleQuotes(plistFile)}\"", logError: true).ConfigureAwait(false);
				return new LaunchCtlProcessInformation(sessionId, outputFileName, this);
			}
			catch (UserNotLoggedInException)
			{
				// The user name is the last path segment of the home folder; for example,
				// /Users/builder gives builder. The exception is logged and rethrown unchanged.
				var user = homeDirectory.Split("/".ToCharArray()).Last();
				tracer.Error(Strings.SshCommands.CouldNotStartProcessBecauseUserIsNotLoggedIn(user));
				throw;
			}
		}

		/// <summary>
		/// Any failure, including the not-found exception from GetMonoDirectoryAsync, becomes
		/// false.
		/// </summary>
		public async Task<bool> IsMonoInstalledAsync()
		{
			try
			{
				var monoPath = await GetMonoDirectoryAsync().ConfigureAwait(false);
				return !string.IsNullOrEmpty(monoPath);
			}
			catch
			{
				return false;
			}
		}

		public async Task StartProcessWithMonoAsync(string exeFile, int debugPort = -1, string envVars = null)
		{
			var homeDirectory = await GetHomeDirectoryAsync().ConfigureAwait(false);
			var monoPath = await GetMonoDirectoryAsync().ConfigureAwait(false);

			try
			{
				var commandLine = string.Empty;
				if (debugPort > 0)
                {
                    commandLine = $"\"{EscapeForDoubleQuotes(monoPath)}\" --debug --debugger-agent=transport=dt_socket,address=127.0.0.1:{debugPort} \"{EscapeForDoubleQuotes(exeFile)}\"";
                }
                else
                {
                    commandLine = $"\"{EscapeForDoubleQuotes(monoPath)}\" \"{EscapeForDoubleQuotes(exeFile)}\"";
				}

				// envVars is prepended as is, without escaping. For example, FOO=1 gives FOO=1
				// "<mono>" "<exe>", which sets the variable for that one command.
				if (!string.IsNullOrEmpty(envVars))
				{
					commandLine = $"{envVars} {commandLine}";
				}

				await RunCommandAsync(commandLine, logError: true).ConfigureAwait(false);
			}
			catch (UserNotLoggedInException)
			{
				var user = homeDirectory.Split("/".ToCharArray()).Last();
				tracer.Error(Strings.SshCommands.CouldNotStartProcessBecauseUserIsNotLoggedIn(user));
				throw;
			}
		}

		/// <summary>
		/// Keys are made on the host in the temp key folder under a fresh GUID name, then
		/// downloaded: the private key to privateKeyFile and the .pub file to publicKeyFile. -q
		/// silences ssh-keygen and -N sets the passphrase, which is empty when none is given.
		/// </summary>
		public async Task GenerateSshKeysAsync(IMessagingScpClient scpClient, string publicKeyFile, string privateKeyFile, SecureString passPhrase = null)
		{
			var serverPath = await GetSshTempServerPathAsync().ConfigureAwait(false);
			var serverKeyFilename = $"{serverPath}/{Guid.NewGuid()}";
			var commandText = $"ssh-keygen -b 2048 -t rsa -f \"{serverKeyFilename}\" -q -N \"{EscapeForDoubleQuotes(passPhrase == null ? string.Empty : passPhrase.ToUnsecureString())}\"";
			var command = await commandRunner.ExecuteCommandAsync(commandText, logError: true).ConfigureAwait(false);
			if (!command.Succeeded())
			{
				var errorMessage = string.IsNullOrEmpty(command.Error)
									   ? Resources.SshCommands_SshKeysGenerationFailed
									   : string.Format(Resources.SshCommands_SshKeysGenerationFailedDetailed, command.Error);
				command.Dispose();
				throw new SshKeysGenerationException(errorMessage);
			}

			command.Dispose();

			// The local folder is created first so both downloads have a place to land.
			if (!Directory.Exists(Path.GetDirectoryName(privateKeyFile)))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(privateKeyFile));
			}

			try
			{
				scpClient.Download(serverKeyFilename, new FileInfo(privateKeyFile));
				scpClient.Download(serverKeyFilename + ".pub", new FileInfo(publicKeyFile));
			}
			catch (Exception e)
			{
				// Any download error is wrapped so callers see one exception type for every
				// failure in this method.
				throw new SshKeysGenerationException(Resources.SshCommands_SshKeysGenerationFailed, e);
			}
		}

		/// <summary>
		/// Reads the local public key and greps for it in the host's authorized_keys; any printed
		/// line makes the result true. The host's .ssh folder is created if missing.
		/// </summary>
		public async Task<bool> HasAuthorizedKeyAsync(string publicKeyFile, IMessagingScpClient scpClient)
		{
			var publicKeyFileContent = File.ReadAllText(publicKeyFile).Trim();
			var serverPath = await GetSshServerPathAsync().ConfigureAwait(false);
			var commandText = $"grep \"{EscapeForDoubleQuotes(publicKeyFileContent)}\" \"{serverPath}/authorized_keys\"";
			var command = await commandRunner.ExecuteCommandAsync(commandText, logError: true).ConfigureAwait(false);
			var result = !string.IsNullOrEmpty(command.Result);
			command.Dispose();
			return result;
		}

		/// <summary>
		/// Uploads the key to a temp file, then appends it to authorized_keys with &gt;&gt;, which
		/// creates the file if absent. There is no duplicate check here; HasAuthorizedKeyAsync can
		/// be called first.
		/// </summary>
		public async Task AddAuthorizedKeyAsync(string publicKeyFile, IMessagingScpClient scpClient)
		{
			var serverPath = await GetSshTempServerPathAsync().ConfigureAwait(false);
			var serverKeyFilename = $"{serverPath}/{Guid.NewGuid()}";

			try
			{
				scpClient.Upload(new FileInfo(publicKeyFile), serverKeyFilename);
			}
			catch (Exception e)
			{
				throw new SshKeysGenerationException(Resources.SshCommands_SshKeysGenerationFailed, e);
			}

			var sshPath = await GetSshServerPathAsync().ConfigureAwait(false);
			var command = await commandRunner.ExecuteCommandAsync($"cat \"{serverKeyFilename}\" >> \"{sshPath}/authorized_keys\"", logError: true).ConfigureAwait(false);
			if (!command.Succeeded())
			{
				var errorMessage = string.IsNullOrEmpty(command.Error) ? string.Empty : command.Error;
				errorMessage = string.IsNullOrEmpty(errorMessage)
								   ? Resources.SshCommands_SshKeysGenerationFailed
								   : string.Format(Resources.SshCommands_SshKeysGenerationFailedDetailed, errorMessage);
				throw new SshKeysGenerationException(errorMessage);
			}
		}

		/// <summary>
		/// Runs as one bash if-chain. When authorized_keys exists, grep -v writes every line not
		/// matching the key to a tmp file. Only if grep succeeds is that copied back over
		/// authorized_keys and tmp removed; otherwise tmp is removed and authorized_keys is left as
		/// it was. With no authorized_keys, nothing runs and the call succeeds.
		/// </summary>
		public async Task RemoveAuthorizedKeyAsync(string publicKeyFile, IMessagingScpClient scpClient)
		{
			var publicKeyFileContent = File.ReadAllText(publicKeyFile).Trim();
			var sshPath = await GetSshServerPathAsync().ConfigureAwait(false);

			var command = new StringBuilder();
			command.AppendFormat("if test -f \"{0}/authorized_keys\"; ", sshPath);
			command.AppendFormat("then if grep -v \"{0}\" \"{1}/authorized_keys\" > ~/.ssh/tmp; ", EscapeForDoubleQuotes(publicKeyFileContent), sshPath);
			command.AppendFormat("then cat \"{0}/tmp\" > \"{0}/authorized_keys\" && rm \"{0}/tmp\"; ", sshPath);
			command.AppendFormat("else rm \"{0}/tmp\"; ", sshPath);
			command.Append("fi; fi");

			var result = await commandRunner.ExecuteBashCommandAsync(command.ToString(), logError: true).ConfigureAwait(false);
			if (!result.Succeeded())
			{
				var errorMessage = string.IsNullOrEmpty(result.Error) ? string.Empty : result.Error;
				errorMessage = string.IsNullOrEmpty(errorMessage)
								   ? Resources.SshCommands_SshKeysRemovalFailed
								   : string.Format(Resources.SshCommands_SshKeysRemovalFailedDetailed, errorMessage);
				throw new SshKeysGenerationException(errorMessage);
			}
		}

		/// <summary>
		/// mono64 is preferred over mono, and the first path found is cached. When neither is
		/// found, the error lists all sixteen probed names.
		/// </summary>
		public async Task<string> GetMonoDirectoryAsync()
		{
			if (!string.IsNullOrEmpty(serverMonoDirectory))
				return serverMonoDirectory;

			serverMonoDirectory = await GetMonoDirectoryAsync("mono64").ConfigureAwait(false);
			if (string.IsNullOrEmpty(serverMonoDirectory))
				serverMonoDirectory = await GetMonoDirectoryAsync("mono").ConfigureAwait(false);

			if (string.IsNullOrEmpty(serverMonoDirectory))
			{
				tracer.Error(Resources.SshCommands_MonoNotFound);
				var mono64Options = await GetMonoProbingOptionsAsync("mono64").ConfigureAwait(false);
				var monoOptions = await GetMonoProbingOptionsAsync("mono").ConfigureAwait(false);
				var message = string.Format(Resources.SshCommands_MonoNotFoundDiagnostics, string.Join(", ", mono64Options.Concat(monoOptions)));
				tracer.Error(message);
				throw new SshCommandException(message);
			}

			tracer.Info(Resources.SshCommands_MonoFound, serverMonoDirectory);
			return serverMonoDirectory;
		}

		/// <summary>
		/// Runs which for each option in order and stops at the first that prints a path. A bare
		/// name resolves through the host's PATH; a full path prints only if that file exists as an
		/// executable.
		/// </summary>
		private async Task<string> GetMonoDirectoryAsync(string monoIdentifier)
		{
			string result = null;
			var homeDir = await GetHomeDirectoryAsync().ConfigureAwait(false);
			var monoProbingOptions = await GetMonoProbingOptionsAsync(monoIdentifier).ConfigureAwait(false);
			foreach (var option in monoProbingOptions)
			{
				var command = await commandRunner
                    .ExecuteCommandAsync($"which {option}", logError: true)
                    .ConfigureAwait(false);
				var directory = GetCommandResult(command);
				if (!string.IsNullOrEmpty(directory))
				{
					result = directory;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Eight candidates: the bare name first, then fixed system folders, then a runtime folder
		/// under the host home given by MessagingContext.
		/// </summary>
		private async Task<IEnumerable<string>> GetMonoProbingOptionsAsync(string monoIdentifier)
		{
			var homeDir = await GetHomeDirectoryAsync().ConfigureAwait(false);
			return new[] {
					monoIdentifier,
				$"/Library/Frameworks/Mono.framework/Versions/Current/bin/{monoIdentifier}",
				$"/usr/bin/{monoIdentifier}",
				$"/bin/{monoIdentifier}",
				$"/usr/local/bin/{monoIdentifier}",
				$"/usr/sbin/{monoIdentifier}",
				$"/sbin/{monoIdentifier}",
				PlatformPath.GetPathForUnix(Path.Combine(MessagingContext.GetXmaMonoRuntimePath(homeDir),"bin",monoIdentifier))
			};
		}

		/// <summary>
		/// Success with output gives the trimmed text; failure or no output gives empty text. The
		/// command is disposed here, so callers must not use it afterwards.
		/// </summary>
		private string GetCommandResult(SshCommand command)
		{
			var result = command.Succeeded() && !string.IsNullOrEmpty(command.Result) ? command.Result.Trim() : string.Empty;
			command.Dispose();
			return result;
		}

		private string GetSudoCommandText(string commandText)
		{
			var finalCommandText = commandText;
			// A command that already begins with sudo is not prefixed again.
			if (!finalCommandText.StartsWith("sudo"))
			{
				finalCommandText = $"sudo {finalCommandText}";
			}

			return $"{finalCommandText}; echo {sudoCommandEndFlag}";
		}

		/// <summary>
		/// When no bytes are read, this returns empty text, which IsShellUnresponsive counts toward
		/// its timeout.
		/// </summary>
		private async Task<string> ReadShellOutputAsync(ShellStream shell)
		{
			var buffer = new byte[1024];
			var bufferLength = await shell.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
			return Encoding.UTF8.GetString(buffer.Take(bufferLength).ToArray());
		}

		private bool ShouldContinueReadingShellOutput(string output, string entireOutput, Stopwatch outputStopwatch, out string finalOutput)
		{
			// Silence is checked first; throwing inside TakeWhile ends the observable with that
			// error.
			if (IsShellUnresponsive(output, outputStopwatch))
			{
				throw new SshCommandException(Resources.SshCommands_ShellStream_Unresponsive);
			}

			if (entireOutput.Contains(sudoCommandEndFlag))
			{
				finalOutput = GetShellFinalOutput(output);
				return false;
			}

			finalOutput = null;
			return true;
		}

		/// <summary>
		/// The first empty chunk starts the stopwatch, and later empty chunks leave it running. Any
		/// non-empty chunk stops it, and the next empty chunk restarts it from zero. Example: empty
		/// reads at 0 s and 10.2 s with no text between them mark the shell unresponsive; text at 6
		/// s would reset the wait.
		/// </summary>
		private bool IsShellUnresponsive(string output, Stopwatch outputStopwatch)
		{
			bool shellIsUnresponsive = false;
			if (string.IsNullOrEmpty(output))
			{
				shellIsUnresponsive = outputStopwatch.IsRunning && outputStopwatch.ElapsedMilliseconds >= 10000;
				if (shellIsUnresponsive)
				{
					outputStopwatch.Stop();
				}
				else if (!outputStopwatch.IsRunning)
				{
					outputStopwatch.Restart();
				}
			}
			else if (outputStopwatch.IsRunning)
			{
				outputStopwatch.Stop();
			}

			return shellIsUnresponsive;
		}

		/// <summary>
		/// Example: "done\nxma-end\n" splits to "done\n" and "\n", so the result is "done". A chunk
		/// starting with the marker gives empty text, which the caller does not emit.
		/// </summary>
		private string GetShellFinalOutput(string output)
		{
			string finalOutput = null;
			if (output.Contains(sudoCommandEndFlag))
			{
				finalOutput = output.Split(new[] {sudoCommandEndFlag}, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
			}

			return finalOutput;
		}

		private string GetFindFilesCommandText(string directory, string filter)
		{
			// grep filters on full paths, so the filter is a regular expression matched anywhere
			// in a path; for example, \.dll matches any path containing .dll.
			var command = $"find \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(directory))}\" -type f";
			if (!string.IsNullOrEmpty(filter))
			{
				command += " | grep \"" + EscapeForDoubleQuotes(filter) + "\"";
			}

			return command;
		}

		/// <summary>
		/// md5 -q prints only the hash. md5sum prints the hash, spaces and the file name, so cut
		/// keeps the first space-separated field.
		/// </summary>
		private async Task<string> GetFileChecksumCommandTextAsync(string file)
		{
			var md5Tool = await GetMd5ToolAsync().ConfigureAwait(false);
			if (md5Tool == "md5")
			{
				return $"{md5Tool} -q \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(file))}\"";
			}
            
			return $"{md5Tool} \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(file))}\" | cut -d \" \" -f 1";
		}

		/// <summary>
		/// A trailing slash is added so find starts inside the folder. In the md5 branch, the
		/// output is one bare hash per file, in find's order, with no file names.
		/// </summary>
		private async Task<string> GetDirectoryChecksumCommandTextAsync(string directory)
		{
			if (!directory.EndsWith("/"))
			{
				directory += "/";
			}

			var md5Tool = await GetMd5ToolAsync().ConfigureAwait(false);
			if (md5Tool == "md5")
			{
				return $"find \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(directory))}\" -type f | " +
				       $"while read line ; do {md5Tool} -q \"$line\" ; done";
			}
            
			return $"find \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(directory))}\" -type f | " +
			       $"while read line ; do {md5Tool} \"$line\" | cut -d \" \" -f 1 ; done";
		}

		/// <summary>
		/// A blank path gives empty text, which the existence checks read as false.
		/// </summary>
		private string GetLsCommandText(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return string.Empty;
			}
            
			var dirPath = PlatformPath.GetPathForUnix(path);
			return "ls \"" + EscapeForDoubleQuotes(dirPath) + "\"";
		}

		/// <summary>
		/// Tries md5, then md5sum, and caches the tool name rather than its path. If neither is
		/// found, it throws SshCommandException naming both.
		/// </summary>
		private async Task<string> GetMd5ToolAsync()
		{
			if (!string.IsNullOrEmpty(serverMd5Tool))
			{
				return serverMd5Tool;
			}

			var md5Options = new[]
							  {
								  "md5",
								  "md5sum"
							  };
			foreach (var option in md5Options)
			{
				var command = await commandRunner.ExecuteCommandAsync($"which {option}", logError: true).ConfigureAwait(false);
				var result = GetCommandResult(command);
				if (!string.IsNullOrEmpty(result))
				{
					// Store the found md5 command to avoid recalculating it
					serverMd5Tool = option;
					break;
				}
			}

			if (string.IsNullOrEmpty(serverMd5Tool))
			{
				var errorMessage = Strings.SshCommands.Md5NotFound(string.Join(", ", md5Options));
				tracer.Error(errorMessage);
				throw new SshCommandException(errorMessage);
			}

			return serverMd5Tool;
		}

		private string GetCopyFileCommandText(string source, string destination)
		{
			return $"cp -f \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(source))}\" \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(destination))}\"";
		}

		private string GetCopyDirectoryCommandText(string source, string destination)
		{
			return $"cp -r \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(source))}\" \"{EscapeForDoubleQuotes(PlatformPath.GetPathForUnix(destination))}\"";
		}

		/// <summary>
		/// Fills the plist template resource in this order: Mono path, app name, output log, error
		/// log, and the argument lines joined by newlines. The stream starts at position zero,
		/// ready to upload.
		/// </summary>
		private async Task<Stream> CreatePListAsync(string appName, string exeFile, int port, bool developerMode, string outputFileName, string errorFileName, string sessionId, StartOptions options = null)
		{
			var monoPath = await GetMonoDirectoryAsync().ConfigureAwait(false);
			var parameters = GetParameters(exeFile, port, developerMode, sessionId, options);
			return new MemoryStream(Encoding.UTF8.GetBytes(string.Format(Resources.SshCommands_ConfigurablePList, monoPath, appName, outputFileName, errorFileName, string.Join(Environment.NewLine, parameters))));
		}

		/// <summary>
		/// The order is fixed: --debug, the exe, -port, any option arguments, -sessionId, -culture
		/// from the current UI culture, then -developerMode=true only in developer mode. Example:
		/// port 5000 gives &lt;string&gt;-port=5000&lt;/string&gt;.
		/// </summary>
		private IEnumerable<string> GetParameters(string exeFile, int port, bool developerMode, string sessionId, StartOptions options = null)
		{
			var parameters = new List<string>();
			parameters.Add(PListStringOf("--debug"));
			parameters.Add(PListStringOf(exeFile));
			parameters.Add(PListStringOf($"-port={port.ToString()}"));
			if (options != null)
			{
				parameters.AddRange(options.ToArgs().Select(arg => PListStringOf(arg)));
			}

			parameters.Add(PListStringOf($"-sessionId={sessionId}"));
			parameters.Add(PListStringOf($"-culture={Thread.CurrentThread.CurrentUICulture.Name}"));
			if (developerMode)
			{
				parameters.Add(PListStringOf("-developerMode=true"));
			}

			return parameters;
		}

		private string PListStringOf(string parameter)
		{
			return $"<string>{parameter}</string>";
		}

		/// <summary>
		/// Ensures that the temp key folder, which MessagingContext places under the host home,
		/// exists on the host, creating it when ls fails.
		/// </summary>
		private async Task<string> GetSshTempServerPathAsync()
		{
			var homeDir = await GetHomeDirectoryAsync().ConfigureAwait(false);
			var sshKeysTempPath = PlatformPath.GetPathForUnix(MessagingContext.GetXmaKeysPath(homeDir));
			var sshDirExists = await DirectoryExistsAsync(sshKeysTempPath).ConfigureAwait(false);
			if (!sshDirExists)
			{
				await CreateDirectoryAsync(sshKeysTempPath).ConfigureAwait(false);
			}

			return sshKeysTempPath;
		}

		/// <summary>
		/// The .ssh folder under the host home, created if missing so grep, cat and the removal
		/// script have a folder to work in.
		/// </summary>
		private async Task<string> GetSshServerPathAsync()
		{
			var homeDir = await GetHomeDirectoryAsync().ConfigureAwait(false);
			var sshKeysPath = PlatformPath.GetPathForUnix(Path.Combine(homeDir, ".ssh"));
			var sshDirExists = await DirectoryExistsAsync(sshKeysPath).ConfigureAwait(false);
			if (!sshDirExists)
			{
				await CreateDirectoryAsync(sshKeysPath).ConfigureAwait(false);
			}

			return sshKeysPath;
		}

		/// <summary>
		/// Builds date.id.exename; for example, Agent.exe gives &lt;date&gt;.&lt;id&gt;.Agent. It
		/// goes into the plist and names the /tmp folder and the error log. The options argument
		/// must not be null here.
		/// </summary>
		private string GetAppName(string exeFile, StartOptions options)
		{
			var creationDate = options.GetFormattedDateTime();
			var id = options.Id;
			var fileName = Path.GetFileNameWithoutExtension(exeFile);
			return $"{creationDate}.{id}.{fileName}";
		}

		private async Task<string> GetBaseDirectoryAsync(string exeFile, StartOptions options)
		{
			var appName = GetAppName(exeFile, options);
			// The folder name is lowercased; since both GetBaseDirectoryAsync and
			// GetOutputFileName build on it, the plist and output log land in the same folder.
			var baseDirectory = $"/tmp/com.xamarin.{appName.ToLowerInvariant()}";
			var directoryExists = await DirectoryExistsAsync(baseDirectory).ConfigureAwait(false);
			if (!directoryExists)
			{
				await CreateDirectoryAsync(baseDirectory).ConfigureAwait(false);
			}

			return baseDirectory;
		}

		/// <summary>
		/// Log folder from MessagingContext under the host home, created if missing; the error logs
		/// of launched agents go here.
		/// </summary>
		private async Task<string> GetLogsDirectoryAsync()
		{
			var homeDir = await GetHomeDirectoryAsync().ConfigureAwait(false);
			var logsDirectory = PlatformPath.GetPathForUnix(MessagingContext.GetXmaLogsPath(homeDir, null));
			var logsDirectoryExists = await DirectoryExistsAsync(logsDirectory).ConfigureAwait(false);
			if (!logsDirectoryExists)
			{
				await CreateDirectoryAsync(logsDirectory).ConfigureAwait(false);
			}

			return logsDirectory;
		}

		private string GetOutputFileName(string baseDirectory)
		{
			return $"{baseDirectory}/{"output.log"}";
		}

		private string GetErrorFileName(string logsDirectory, string appName)
		{
			// Example: logs folder L and app name N give L/N.stderr.log, one error log per started
			// app.
			return $"{logsDirectory}/{$"{appName}.stderr.log"}";
		}

		/// <summary>
		/// Escapes the characters that keep a special meaning inside bash double quotes. Backslash
		/// goes first so the backslashes added later are not doubled. Example: a"$b becomes a\"\$b.
		/// Null or empty input gives empty text.
		/// </summary>
		private static string EscapeForDoubleQuotes(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return string.Empty;
			}

			return value
				.Replace("\\", "\\\\")
				.Replace("\"", "\\\"")
				.Replace("$", "\\$")
				.Replace("`", "\\`");
		}
	}
}
