/*
 * Declares file and process operations on the remote host, mostly as matching synchronous and
 * task-based pairs, and exposes the command runner as Runner. They cover listing files by filter,
 * file and directory checksums, existence checks, copying, creating and deleting, finding the home
 * and Mono directories, unzipping, permissions, and starting or querying processes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
	public interface ISshCommands
	{
		ISshCommandRunner Runner { get; }

		IEnumerable<string> EnumerateFiles(string directory, string filter);
		Task<IEnumerable<string>> EnumerateFilesAsync(string directory, string filter);
		string GetFileChecksum(string file);
		Task<string> GetFileChecksumAsync(string file);
		string GetDirectoryChecksum(string directory);
		Task<string> GetDirectoryChecksumAsync(string directory);
		bool DirectoryExists(string path);
		Task<bool> DirectoryExistsAsync(string path);
		bool FileExists(string file);
		Task<bool> FileExistsAsync(string file);
		/// <summary>
		/// TryCopyFile reports the outcome as a Boolean, while CopyFileAsync returns no result and
		/// has no synchronous twin.
		/// </summary>
		bool TryCopyFile(string source, string destination);
		Task<bool> TryCopyFileAsync(string source, string destination);
		Task CopyFileAsync(string source, string destination);
		void CreateDirectory(string path);
		Task CreateDirectoryAsync(string path);
		void DeleteDirectory(string path);
		Task DeleteDirectoryAsync(string path);
		void DeleteFile(string file);
		Task DeleteFileAsync(string file);
		string GetHomeDirectory();
		Task<string> GetHomeDirectoryAsync();
		string GetMonoDirectory();
		Task<string> GetMonoDirectoryAsync();
		void Unzip(string file, string destinationFolder);
		Task UnzipAsync(string file, string destinationFolder);
		/// <summary>
		/// ChmodAsync, both process methods and CheckXcodeLicenseAsync exist only in task form.
		/// </summary>
		Task ChmodAsync(string file, int mod);
		Task<string> StartProcessAsync(string exeFile, int port, bool developerMode, int timeout, StartOptions options);
		Task<string> QueryProcessOutputAsync(string exeFile, StartOptions options);
		Task<bool> CheckXcodeLicenseAsync();
	}
}
