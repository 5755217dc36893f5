/*
 * Rewrites path separators for the platform the code runs on, and builds paths to the build
 * folders on the server, which always use forward slashes. The server build path always starts
 * from a home folder plus MessagingConstants.BuildPath, then adds the app name, the session and an
 * optional path inside it.
 */
using System;
using System.IO;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Platform path.
	/// </summary>
	public static class PlatformPath
	{
		/// <summary>
		/// Ensures the path for the current platform.
		/// </summary>
		/// <returns>The path for current platform.</returns>
		/// <param name="path">Path.</param>
		public static string GetPathForCurrentPlatform(string path)
		{
			// Null or empty input is returned unchanged, with no platform check.
			if (!string.IsNullOrEmpty(path))
			{
				// Only the reported platform decides the direction of the rewrite: Unix and MacOSX
				// get forward slashes, and every other platform gets backslashes.
				if (Environment.OSVersion.Platform == PlatformID.Unix ||
					Environment.OSVersion.Platform == PlatformID.MacOSX)
				{
					return GetPathForUnix(path);
				}

				return GetPathForWindows(path);
			}

			return path;
		}

		/// <summary>
		/// Gets the directory name for unix.
		/// </summary>
		/// <returns>The directory name for unix.</returns>
		/// <param name="path">Path.</param>
		public static string GetDirectoryNameForUnix(string path)
		{
			// Only the separator character is searched for: "a/b/c.txt" gives "a/b", "file" gives
			// "", and "/file" gives "" because the separator is at index 0.
			var lastSeparator = path.LastIndexOf(Path.AltDirectorySeparatorChar);

			if (lastSeparator == -1)
			{
				return string.Empty;
			}

			return path.Substring(0, lastSeparator);
		}

		/// <summary>
		/// Gets the path for unix.
		/// </summary>
		/// <returns>The path for unix.</returns>
		/// <param name="path">Path.</param>
		public static string GetPathForUnix(string path)
		{
			return path.Replace("\\", "/");
		}

		/// <summary>
		/// Gets the path for windows.
		/// </summary>
		/// <returns>The path for windows.</returns>
		/// <param name="path">Path.</param>
		public static string GetPathForWindows(string path)
		{
			return path.Replace("/", "\\");
		}

		/// <summary>
		/// Gets the server build path.
		/// </summary>
		/// <returns>The server build path.</returns>
		/// <param name="appName">App name.</param>
		/// <param name="sessionId">Session identifier.</param>
		/// <param name="path">Path.</param>
		public static string GetServerBuildPath(string appName, string sessionId, string path)
		{
			// The local user's Personal folder is used as the home folder, so the result reflects
			// this machine's home, not the server's.
			return GetServerBuildPath(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
				appName,
				sessionId,
				path);
		}

		/// <summary>
		/// Gets the server build path.
		/// </summary>
		/// <returns>The server build path.</returns>
		/// <param name="home">Home.</param>
		/// <param name="appName">App name.</param>
		/// <param name="sessionId">Session identifier.</param>
		/// <param name="path">Path.</param>
		public static string GetServerBuildPath(string home, string appName, string sessionId, string path)
		{
			var serverPath = Path.Combine(
				home,
				MessagingConstants.BuildPath,
				appName,
				sessionId);

			// Path.Combine would drop everything before a rooted path, so a rooted path is
			// appended instead. On Windows, home "/Users/u", app "App", session "s1" and path
			// "C:\src\x.cs" end as
			// "/Users/u/Library/Caches/Xamarin/mtbs/builds/App/s1/C:/src/x.cs".
			if (Path.IsPathRooted(path))
			{
				serverPath = serverPath + Path.DirectorySeparatorChar + path;
			}
			else
			{
				serverPath = Path.Combine(serverPath, path);
			}

			// Combine inserts the local separator, so the final step turns every backslash into a
			// forward slash.
			return GetPathForUnix(serverPath);
		}

		/// <summary>
		/// Gets the server build path.
		/// </summary>
		/// <returns>The server build path.</returns>
		/// <param name="home">Home.</param>
		/// <param name="appName">App name.</param>
		public static string GetServerBuildPath(string home, string appName)
		{
			return GetPathForUnix(Path.Combine(
				home,
				MessagingConstants.BuildPath,
				appName));
		}
	}
}
