/*
 * MessagingContext holds fixed settings and builds the directory layout used on the build host.
 * All paths start at the given home directory, or the Personal special folder when none is given.
 * Build, cache, keys and runtime paths are layered on GetXamarinPath through GetXmaPath, while log
 * paths are built separately under Library/Logs. The same class also formats the messages that
 * signal that a client disconnected, or that a build session started or failed.
 */
using System;
using System.IO;
using Xamarin.Messaging;
using Xamarin.Messaging.Properties;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Messaging context.
	/// </summary>
	public class MessagingContext
	{
		/// <summary>
		/// This is the standard SSH port.
		/// </summary>
		public const int SSHDefaultPort = 22;

		/// <summary>
		/// How often an SSH keep-alive is sent.
		/// </summary>
		public static readonly TimeSpan SSHKeepAliveInterval = TimeSpan.FromSeconds (30);
		/// <summary>
		/// A limit of 5000 ms, i.e. five seconds.
		/// </summary>
		public static readonly TimeSpan MessagingDisconnectTimeout = TimeSpan.FromMilliseconds(5000);
		/// <summary>
		/// The MQTT topic on which a client's last-will message is published.
		/// </summary>
		public static readonly string LastWillTopic = "xma/last-will";

		/// <summary>
		/// Gets the Xamarin directory.
		/// </summary>
		/// <returns>The Xamarin directory.</returns>
		/// <param name="homeDirectory">Home directory.</param>
		public static string GetXamarinPath(string homeDirectory = null) 
		{
			// Any non-null homeDirectory is used as given, even an empty string.
			var path = homeDirectory ?? Environment.GetFolderPath (Environment.SpecialFolder.Personal);
			return Path.Combine(path, "Library", "Caches", "Xamarin");
		}

		/// <summary>
		/// Gets the XMA directory.
		/// </summary>
		/// <returns>The XMA directory.</returns>
		/// <param name="homeDirectory">Home directory.</param>
		public static string GetXmaPath(string homeDirectory = null)
		{
			// Every other XMA path (Cache, Keys, Runtimes, and agent install paths in AgentInfo)
			// is built on this one.
			return Path.Combine(GetXamarinPath(homeDirectory), "XMA");
		}

		/// <summary>
		/// Gets the XMA cache directory.
		/// </summary>
		/// <returns>The XMA cache directory.</returns>
		/// <param name="homeDirectory">Home directory.</param>
		public static string GetXmaCachePath(string homeDirectory = null) 
		{
			return Path.Combine(GetXmaPath(homeDirectory), "Cache");
		}

		/// <summary>
		/// Gets the keys directory.
		/// </summary>
		/// <returns>The keys directory.</returns>
		/// <param name="homeDirectory">Home directory.</param>
		public static string GetXmaKeysPath(string homeDirectory = null)
		{
			return Path.Combine(GetXmaPath(homeDirectory), "Keys");
		}

		/// <summary>
		/// Gets the runtimes directory.
		/// </summary>
		/// <returns>The XMA runtimes directory.</returns>
		/// <param name="homeDirectory">Home directory.</param>
		public static string GetXmaRuntimesPath(string homeDirectory = null)
		{
			return Path.Combine(GetXmaPath(homeDirectory), "Runtimes");
		}

		/// <summary>
		/// Returns the full path to the mono runtime directory
		/// </summary>
		/// <returns>The mono runtime directory.</returns>
		/// <param name="homeDirectory">Home directory.</param>
		public static string GetXmaMonoRuntimePath(string homeDirectory = null)
		{
			// The mono folder sits under Runtimes, e.g.
			// <home>/Library/Caches/.../XMA/Runtimes/mono.
			return Path.Combine(GetXmaRuntimesPath(homeDirectory), "mono");
		}

		/// <summary>
		/// Gets the builds directory.
		/// </summary>
		/// <returns>The builds directory.</returns>
		/// <param name="homeDirectory">Home directory.</param>
		public static string GetBuildPath(string homeDirectory = null)
		{
			// Builds sit under mtbs/builds next to the XMA folder, not inside it.
			// PlatformPath.GetServerBuildPath adds app and session folders below this path.
			return Path.Combine(GetXamarinPath(homeDirectory), "mtbs", "builds");
		}

		/// <summary>
		/// Gets the logs directory.
		/// </summary>
		/// <returns>The logs directory.</returns>
		/// <param name="homeDirectory">Home directory.</param>
		public static string GetLogsPath(string homeDirectory = null) 
		{
			var path = homeDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			// This is the home's Library/Logs, kept apart from the Caches tree.
			return Path.Combine(path, "Library", "Logs");
		}

		/// <summary>
		/// Gets the XMA logs directory.
		/// </summary>
		/// <returns>The XMA logs directory.</returns>
		/// <param name="homeDirectory">Home directory.</param>
		/// <param name="version">Version.</param>
		public static string GetXmaLogsPath(string homeDirectory = null, string version = null)
		{
			// With no version given, Major.Minor from Versions.Messaging is used, so the folder
			// name ends in that two-part version.
			var xmaVersion = version ?? string.Format ("{0}.{1}", Versions.Messaging.Major, Versions.Messaging.Minor);
			return Path.Combine (GetLogsPath (homeDirectory), $"Xamarin-{xmaVersion}");
		}

		/// <summary>
		/// Gets the flow message that informs a client disconnected.
		/// </summary>
		/// <returns>The last will message.</returns>
		/// <param name="clientId">Client identifier.</param>
		public static string GetLastWillMessage(string clientId)
		{
			// The client id is inserted into a localized template.
			return string.Format (Resources.MessagingConstants_LastWillMessage, clientId);
		}

		/// <summary>
		/// Gets the flow message informing a build has been initialized.
		/// </summary>
		/// <returns>The process initialized message.</returns>
		/// <param name="sessionId">Session identifier.</param>
		public static string GetProcessInitializedMessage(string sessionId)
		{
			// A null session id becomes empty, so the result still has the fixed prefix followed
			// by nothing.
			return string.Format("XMA-Initialized-{0}", sessionId ?? string.Empty);
		}

		/// <summary>
		/// Gets the flow message informing a build has failed.
		/// </summary>
		/// <returns>The process failed message.</returns>
		/// <param name="sessionId">Session identifier.</param>
		public static string GetProcessFailedMessage(string sessionId)
		{
			// Follows the same format as the initialized message, so the two differ only in the
			// middle word.
			return string.Format("XMA-Failed-{0}", sessionId ?? string.Empty);
		}
	}
}
