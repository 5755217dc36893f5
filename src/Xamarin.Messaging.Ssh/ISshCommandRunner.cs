/*
 * Declares remote command execution in plain and Bash forms, each synchronous or task-based,
 * returning the SSH.NET SshCommand. Errors are logged by default; StartCommand has no logging
 * flag, and Upload writes a stream to a remote path.
 */
using System.IO;
using System.Threading.Tasks;
using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
	public interface ISshCommandRunner
	{
		Task<SshCommand> ExecuteBashCommandAsync(string commandText, bool logError = true);
		SshCommand ExecuteBashCommand(string commandText, bool logError = true);
		SshCommand StartCommand(string commandText);
		Task<SshCommand> ExecuteCommandAsync(string commandText, bool logError = true);
		SshCommand ExecuteCommand(string commandText, bool logError = true);
		void Upload(Stream source, string path);
	}
}
