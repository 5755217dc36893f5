/*
 * Converts paths between slash styles for the platform the code runs on, and builds build paths on
 * the server. These take the MessagingContext build path, then the app, session and relative path,
 * and always return them with forward slashes.
 */
using System;
using System.IO;
using Xamarin.Messaging;

namespace Xamarin.Messaging
{
    public static class PlatformPath
    {
        public static string GetPathForCurrentPlatform(string path)
        {
            // Null or empty input is returned unchanged.
            if(!String.IsNullOrEmpty(path))
            {

				// Only the Unix and MacOSX platform ids get forward slashes. Every other platform
				// gets backslashes.
				var platform = Environment.OSVersion.Platform;
                // Look for unix style directory seperators, and replace them with windows ones on windows
                if (platform == PlatformID.Unix || platform == PlatformID.MacOSX)
                {
                    return GetPathForUnix(path);
                }
                else
                {
                    return GetPathForWindows(path);
                }
            }

            return path;
        }

        public static string GetDirectoryNameForUnix(string path)
        {
			// AltDirectorySeparatorChar is '/' on both Windows and Unix, so this always searches
			// for a forward slash, e.g. "a/b/c.txt" gives "a/b".
			int indexOfLastSeparatorPosition = path.LastIndexOf(Path.AltDirectorySeparatorChar);

            if (indexOfLastSeparatorPosition == -1)
            {
                // No slash at all gives an empty string, not null.
                return string.Empty;
            }

            return path.Substring(0, indexOfLastSeparatorPosition);
        }

        public static string GetPathForUnix(string path)
        {
			// Every backslash is replaced, including one that appears inside a file name.
			return path.Replace(@"\", "/");
        }

        public static string GetPathForWindows(string path)
        {
            return path.Replace("/", @"\");
        }

		public static string GetServerBuildPath(string appName, string sessionId, string path)
		{
			// A null home falls back to the Personal special folder, as in MessagingContext.
			return GetServerBuildPath (null, appName, sessionId, path);
		}

		public static string GetServerBuildPath(string home, string appName, string sessionId, string path)
		{
			var buildPath = Path.Combine(MessagingContext.GetBuildPath(home), appName, sessionId);
			if (Path.IsPathRooted(path))
			{
				// A rooted path is appended with a separator, because Path.Combine would discard
				// the build path and keep only the rooted one.
				buildPath += Path.DirectorySeparatorChar + path;
			} else {
				buildPath = Path.Combine (buildPath, path);
			}

			// The result always uses forward slashes, whatever platform built it.
			var unixBuildPath = GetPathForUnix (buildPath);

			return unixBuildPath;
		}

		public static string GetServerBuildPath(string home, string appName)
		{
			// Gives the app-level folder without a session, again with forward slashes.
			var unixBuildPath = GetPathForUnix (Path.Combine (MessagingContext.GetBuildPath (home), appName));

			return unixBuildPath;
		}
	}
}
