/*
 * Extension methods on ITracer that mark a message as a system message by putting "$" in front of
 * it before passing it to the tracer at Error, Warn or Info level. Each logging method writes one
 * prefixed entry. IsSystemMessage recognizes such text.
 */
using System;

namespace Xamarin.Messaging.Diagnostics
{
	public static class SystemTraceExtensions
	{
		/// <summary>
		/// Internal, so code outside this assembly can test for the prefix only through
		/// IsSystemMessage.
		/// </summary>
		internal const string MessagePrefix = "$";

		/// <summary>
		/// Null or empty text is never a system message. The check uses its own "$" literal rather
		/// than MessagePrefix, so the two must change together.
		/// </summary>
		public static bool IsSystemMessage(string message)
		{
			return !string.IsNullOrEmpty(message) && message.StartsWith("$");
		}

		public static void SystemError(this ITracer tracer, object message)
		{
			tracer.Error(MessagePrefix + message);
		}

		/// <summary>
		/// The prefix goes on the format string, not on the formatted result: "{0} up" with "agent"
		/// is logged as "$agent up".
		/// </summary>
		public static void SystemError(this ITracer tracer, string format, params object[] args)
		{
			tracer.Error(MessagePrefix + format, args);
		}

		public static void SystemError(this ITracer tracer, Exception exception, object message)
		{
			tracer.Error(MessagePrefix + "{0}{1}{2}", message, Environment.NewLine, exception);
		}

		public static void SystemError(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Error(MessagePrefix + "{0}{1}{2}", string.Format(format, args), Environment.NewLine, exception);
		}

		public static void SystemWarn(this ITracer tracer, object message)
		{
			tracer.Warn(MessagePrefix + message);
		}

		public static void SystemWarn(this ITracer tracer, string format, params object[] args)
		{
			tracer.Warn(MessagePrefix + format, args);
		}

		public static void SystemWarn(this ITracer tracer, Exception exception, object message)
		{
			tracer.Warn(MessagePrefix + "{0}{1}{2}", message, Environment.NewLine, exception);
		}

		public static void SystemWarn(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Warn(MessagePrefix + "{0}{1}{2}", string.Format(format, args), Environment.NewLine, exception);
		}

		public static void SystemInfo(this ITracer tracer, object message)
		{
			tracer.Info(MessagePrefix + message);
		}

		public static void SystemInfo(this ITracer tracer, string format, params object[] args)
		{
			tracer.Info(MessagePrefix + format, args);
		}

		public static void SystemInfo(this ITracer tracer, Exception exception, object message)
		{
			tracer.Info(MessagePrefix + "{0}{1}{2}", message, Environment.NewLine, exception);
		}

		public static void SystemInfo(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Info(MessagePrefix + "{0}{1}{2}", string.Format(format, args), Environment.NewLine, exception);
		}

		/// <summary>
		/// Logs the prefixed text at Info level first, then starts the activity under the
		/// unprefixed text. The caller disposes the returned value to close the activity.
		/// </summary>
		public static IDisposable StartSystemActivity(this ITracer tracer, string format, params object[] args)
		{
			tracer.SystemInfo(format, args);
			return tracer.StartActivity(format, args);
		}

		public static IDisposable StartSystemActivity(this ITracer tracer, string displayName)
		{
			tracer.SystemInfo(displayName);
			return tracer.StartActivity(displayName);
		}
	}
}
