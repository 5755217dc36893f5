/*
 * Declares the SSH layer, exposing Commands and Scp directly. It also deletes files and
 * directories, computes checksums and changes permissions, addressed by app name, session id and
 * path, or by agent.
 */
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	public interface ISshService
	{
		bool IsConnected { get; }
		ISshCommands Commands { get; }
		IMessagingScpClient Scp { get; }
		Task DeleteDirectoryAsync(string appName, string sessionId, string path);
		Task DeleteDirectoryAsync(string appName);
		Task DeleteFileAsync(string appName, string sessionId, string path);
		Task<string> GetDirectoryChecksumAsync(string appName, string sessionId, string path);
		Task<string> GetFileChecksumAsync(string appName, string sessionId, string path);
		Task ChmodAsync(AgentInfo agent, string file, int mod);
	}
}
