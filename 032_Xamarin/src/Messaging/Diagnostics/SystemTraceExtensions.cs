/*
 * Marks tracer output as "system" messages by putting a "$" in front of the text before it goes to
 * the ITracer Error, Warn or Info call. IsSystemMessage recognizes the same prefix, so a consumer
 * can tell these entries apart. The object overloads prefix the message's string form. The format
 * overloads prefix the format string and pass the arguments through for the tracer to format.
 * StartSystemActivity first writes a prefixed info entry, then starts a normal tracer activity.
 */
using System.Diagnostics.Tracing;

namespace Xamarin.Messaging.Diagnostics
{
	/// <summary>
	/// System trace extensions.
	/// </summary>
	public static class SystemTraceExtensions
	{
		/// <summary>
		/// Changing this value changes both the writers and IsSystemMessage, because they all read
		/// this constant.
		/// </summary>
		internal const string MessagePrefix = "$";

		/// <summary>
		/// Determines whether the specified message is a system message.
		/// </summary>
		/// <returns><c>true</c> if the specified message is system message; otherwise, <c>false</c>.</returns>
		/// <param name="message">Message.</param>
		public static bool IsSystemMessage(string message)
		{
			// Null and empty strings are not system messages. "$Connected" is one, but "
			// $Connected" is not, because the prefix must come first.
			var result = !string.IsNullOrEmpty(message) && message.StartsWith(MessagePrefix);

			return result;
		}

		/// <summary>
		/// Writes a system Error message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="message">Message.</param>
		public static void SystemError(this ITracer tracer, object message)
		{
			// String concatenation turns a null message into just "$", so the entry still counts
			// as a system message.
			tracer.Error(MessagePrefix + message);
		}

		/// <summary>
		/// Writes a system Error message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="format">Format.</param>
		/// <param name="args">Arguments.</param>
		public static void SystemError(this ITracer tracer, string format, params object[] args)
		{
			// Because the prefix goes before the format string, placeholder numbering is
			// unchanged: "Connected to {0}" becomes "$Connected to {0}" and is filled by args.
			tracer.Error(MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a system Error message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="exception">Exception.</param>
		/// <param name="message">Message.</param>
		public static void SystemError(this ITracer tracer, System.Exception exception, object message)
		{
			tracer.Error(exception, MessagePrefix + message);
		}

		/// <summary>
		/// Writes a system Error message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="exception">Exception.</param>
		/// <param name="format">Format.</param>
		/// <param name="args">Arguments.</param>
		public static void SystemError(this ITracer tracer, System.Exception exception, string format, params object[] args)
		{
			tracer.Error(exception, MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a system Warning message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="message">Message.</param>
		public static void SystemWarn(this ITracer tracer, object message)
		{
			// Same prefixing as the error overloads, sent at warning level.
			tracer.Warn(MessagePrefix + message);
		}

		/// <summary>
		/// Writes a system Warning message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="format">Format.</param>
		/// <param name="args">Arguments.</param>
		public static void SystemWarn(this ITracer tracer, string format, params object[] args)
		{
			tracer.Warn(MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a system Warning message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="exception">Exception.</param>
		/// <param name="message">Message.</param>
		public static void SystemWarn(this ITracer tracer, System.Exception exception, object message)
		{
			tracer.Warn(MessagePrefix + message);
		}

		/// <summary>
		/// Writes a system Warning message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="exception">Exception.</param>
		/// <param name="format">Format.</param>
		/// <param name="args">Arguments.</param>
		public static void SystemWarn(this ITracer tracer, System.Exception exception, string format, params object[] args)
		{
			tracer.Warn(MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a system Info message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="message">Message.</param>
		public static void SystemInfo(this ITracer tracer, object message)
		{
			// Same prefixing, sent at info level.
			tracer.Info(MessagePrefix + message);
		}

		/// <summary>
		/// Writes a system Info message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="format">Format.</param>
		/// <param name="args">Arguments.</param>
		public static void SystemInfo(this ITracer tracer, string format, params object[] args)
		{
			tracer.Info(MessagePrefix + format, args);
		}

		/// <summary>
		/// Writes a system Info message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="exception">Exception.</param>
		/// <param name="message">Message.</param>
		public static void SystemInfo(this ITracer tracer, System.Exception exception, object message)
		{
			tracer.Info(MessagePrefix + message);
		}

		/// <summary>
		/// Writes a system Info message.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="exception">Exception.</param>
		/// <param name="format">Format.</param>
		/// <param name="args">Arguments.</param>
		public static void SystemInfo(this ITracer tracer, System.Exception exception, string format, params object[] args)
		{
			tracer.Info(MessagePrefix + format, args);
		}

		/// <summary>
		/// Starts a fully functioning system activity for the specified ITracer and format and arguments.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="format">Format.</param>
		/// <param name="args">Arguments.</param>
		public static System.IDisposable StartSystemActivity(this ITracer tracer, string format, params object[] args)
		{
			// Only the logged entry gets the prefix. The activity is started with the unprefixed
			// format and args, and disposing the returned object ends it.
			SystemInfo(tracer, format, args);

			return tracer.StartActivity(format, args);
		}

		/// <summary>
		/// Starts a fully functioning system activity for the specified ITracer and display name.
		/// </summary>
		/// <param name="tracer">Tracer.</param>
		/// <param name="displayName">Display name.</param>
		public static System.IDisposable StartSystemActivity(this ITracer tracer, string displayName)
		{
			SystemInfo(tracer, displayName);

			return tracer.StartActivity(displayName);
		}
	}
}
