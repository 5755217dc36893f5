/*
 * Lowest layer for running remote commands through SSH.NET. It returns raw SshCommand results, an
 * interactive ShellStream for sudo commands, and can upload a stream to a path.
 */
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Renci.SshNet;

namespace Xamarin.Messaging.Ssh
{
    public interface ISshCommandRunner
    {
        ShellStream ExecuteSudoCommand(string commandText, SecureString password);

        Task<SshCommand> ExecuteBashCommandAsync(string commandText, bool logError = true);
        Task<SshCommand> ExecuteCommandAsync(string commandText, bool logError = true);

        void Upload(Stream source, string path);
    }
}
