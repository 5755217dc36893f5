/*
 * Collects shared constants: SSH port and keep-alive interval, the disconnect timeout, the
 * last-will topic, builders for process status messages, and folder paths. Each path comes in two
 * forms. The relative form ("Library/Caches/Xamarin" and the folders under it) can be joined to
 * any home directory. The *RootPath form is prefixed with the current user's Personal folder, read
 * once at type initialization. Static readonly fields are initialized in the order they appear, so
 * each field must stay below the fields it combines; otherwise Path.Combine would get null and
 * throw.
 */
using System;
using System.IO;
using Xamarin.Messaging.Properties;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Messaging constants.
	/// </summary>
	public class MessagingConstants
	{
		/// <summary>
		/// SSH default listening port.
		/// </summary>
		/// <returns>The default port.</returns>
		public static readonly int SSHDefaultPort = 22;

		/// <summary>
		/// Interval of time for SSH sever KeepAlive messages to be sent
		/// </summary>
		public static readonly TimeSpan SSHKeepAliveInterval = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Timeout between clients when requested to disconnect.
		/// </summary>
		/// <returns>The timeout in milliseconds.</returns>
		public static readonly TimeSpan MessagingDisconnectTimeout = TimeSpan.FromMilliseconds(5000);

		/// <summary>
		/// Gets the topic used for last will testaments.
		/// </summary>
		/// <value>The topic.</value>
		public static readonly string LastWillTopic = "xma/last-will";

		/// <summary>
		/// Gets the last will message for the specified client id
		/// </summary>
		/// <returns>The last will.</returns>
		/// <param name="clientId">Client identifier.</param>
		public static string GetLastWillMessage(string clientId)
		{
            // The resource doubles its braces so that string.Format leaves single braces,
            // producing a JSON object: client "abc" gives { "ClientId": "abc", "Status": 1 }.
            return string.Format(Resources.MessagingConstants_LastWillMessage, clientId);
        }

       	/// <summary>
       	/// Gets the process initialized message.
       	/// </summary>
       	/// <returns>The process initialized message.</returns>
       	/// <param name="sessionId">Session identifier.</param>
		public static string GetProcessInitializedMessage(string sessionId)
		{
			// A null session id becomes empty, so the result is "XMA-Initialized-" rather than an
			// exception. Session "s1" gives "XMA-Initialized-s1".
			var message = string.Format("XMA-Initialized-{0}", sessionId ?? string.Empty);
			return message;
		}

       	/// <summary>
       	/// Gets the process failed message.
       	/// </summary>
       	/// <returns>The process failed message.</returns>
       	/// <param name="sessionId">Session identifier.</param>
		public static string GetProcessFailedMessage(string sessionId)
		{
			// Same null handling as the initialized message; session "s1" gives "XMA-Failed-s1".
			var message = string.Format("XMA-Failed-{0}", sessionId ?? string.Empty);
			return message;
		}

		/// <summary>
		/// Gets the Xamarin base path.
		/// </summary>
		/// <value>The Xamarin path</value>
		public static readonly string XamarinPath = Path.Combine("Library", "Caches", "Xamarin");

		/// <summary>
		/// Gets the Xamarin root path for the current sessions user profile.
		/// </summary>
		/// <value>The Xamarin full base path.</value>
		public static readonly string XamarinRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), XamarinPath);

		/// <summary>
		/// Gets the XMA base path.
		/// </summary>
		/// <value>The XMA path</value>
		public static readonly string XmaPath = Path.Combine(XamarinPath, "XMA");

		/// <summary>
		/// Gets the XMA root path for the current sessions user profile.
		/// </summary>
		/// <value>The XMA root path</value>
		public static readonly string XmaRootPath = Path.Combine(XamarinRootPath, "XMA");

		/// <summary>
		/// Gets the cache storage path.
		/// </summary>
		/// <value>The cache storage path</value>
		public static readonly string XmaCachePath = Path.Combine(XmaPath, "Cache");

		/// <summary>
		/// Gets the cache storage root path for the current sessions user profile.
		/// </summary>
		/// <value>The cache storage root path</value>
		public static readonly string XmaCacheRootPath = Path.Combine(XmaRootPath, "Cache");

		/// <summary>
		/// Gets the keys storage path.
		/// </summary>
		/// <value>The keys storage path</value>
		public static readonly string XmaKeysPath = Path.Combine(XmaPath, "Keys");

		/// <summary>
		/// Gets the keys storage root path for the current sessions user profile.
		/// </summary>
		/// <value>The keys storage root path</value>
		public static readonly string XmaKeysRootPath = Path.Combine(XmaRootPath, "Keys");

		/// <summary>
		/// Gets the build path for mtbs.
		/// </summary>
		/// <value>The mtbs builds path</value>
		public static readonly string BuildPath = Path.Combine(XamarinPath, "mtbs", "builds");

		/// <summary>
		/// Gets the build path for mtbs for the user profile.
		/// </summary>
		/// <value>The mtbs builds root path</value>
		public static readonly string BuildRootPath = Path.Combine(XamarinRootPath, "mtbs", "builds");

		/// <summary>
		/// Gets the logs path.
		/// </summary>
		/// <value>The XMA logs path.</value>
		public static readonly string XmaLogsPath = Path.Combine("Library", "Logs", "Xamarin-99.1");

		/// <summary>
		/// Gets the logs root path.
		/// </summary>
		/// <value>The XMA logs root path.</value>
		public static readonly string XmaLogsRootPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.Personal),
			"Library", "Logs", "Xamarin-99.1");
	}
}
