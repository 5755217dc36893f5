/*
 * Extension methods on ITracer that log each message twice: once unchanged, with any exception
 * attached, and once with a "!" prefix that marks it as user-facing. They cover the Error, Warn,
 * Info, Verbose and Critical levels. The conditional Warn variants always write the plain entry
 * and add the prefixed one only when their flag is set. The activity helpers write just a prefixed
 * Info line before starting an unprefixed activity.
 */
using System;

namespace Xamarin.Messaging.Diagnostics
{
	public static class UserTraceExtensions
	{
		/// <summary>
		/// Public, unlike the "$" system prefix, so code in other assemblies can refer to it.
		/// </summary>
		public const string MessagePrefix = "!";

		/// <summary>
		/// In the prefixed copy the object becomes text through string concatenation, so a null
		/// message still produces a bare "!" entry.
		/// </summary>
		public static void UserError(this ITracer tracer, object message)
		{
			tracer.Error(message);
			tracer.Error(MessagePrefix + message);
		}

		public static void UserError(this ITracer tracer, string format, params object[] args)
		{
			tracer.Error(format, args);
			tracer.Error(MessagePrefix + format, args);
		}

		/// <summary>
		/// The exception reaches only the plain entry; the prefixed copy carries just the message
		/// text.
		/// </summary>
		public static void UserError(this ITracer tracer, Exception exception, object message)
		{
			tracer.Error(exception, message);
			tracer.Error(MessagePrefix + message);
		}

		public static void UserError(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Error(exception, format, args);
			tracer.Error(MessagePrefix + format, args);
		}

		public static void UserWarn(this ITracer tracer, object message)
		{
			tracer.Warn(message);
			tracer.Warn(MessagePrefix + message);
		}

		public static void UserWarn(this ITracer tracer, string format, params object[] args)
		{
			tracer.Warn(format, args);
			tracer.Warn(MessagePrefix + format, args);
		}

		/// <summary>
		/// The plain entry is written whatever the flag says. With isUserVisible false the tracer
		/// gets one Warn call; with true it gets two.
		/// </summary>
		public static void UserWarnConditional(this ITracer tracer, bool isUserVisible, string format, params object[] args)
		{
			tracer.Warn(format, args);

			if(isUserVisible)
			{
				tracer.Warn(MessagePrefix + format, args);
			}
		}

		public static void UserWarn(this ITracer tracer, Exception exception, object message)
		{
			tracer.Warn(exception, message);
			tracer.Warn(MessagePrefix + message);
		}

		/// <summary>
		/// Same pattern as the format overload above, and the exception again goes only into the
		/// plain entry.
		/// </summary>
		public static void UserWarnConditional(this ITracer tracer, bool isUserVisble, Exception exception, object message)
		{
			tracer.Warn(exception, message);

			if(isUserVisble)
			{
				tracer.Warn(MessagePrefix + message);
			}
		}

		public static void UserWarn(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Warn(exception, format, args);
			tracer.Warn(MessagePrefix + format, args);
		}

		public static void UserInfo(this ITracer tracer, object message)
		{
			tracer.Info(message);
			tracer.Info(MessagePrefix + message);
		}

		public static void UserInfo(this ITracer tracer, string format, params object[] args)
		{
			tracer.Info(format, args);
			tracer.Info(MessagePrefix + format, args);
		}

		public static void UserInfo(this ITracer tracer, Exception exception, object message)
		{
			tracer.Info(exception, message);
			tracer.Info(MessagePrefix + message);
		}

		public static void UserInfo(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Info(exception, format, args);
			tracer.Info(MessagePrefix + format, args);
		}

		public static void UserVerbose(this ITracer tracer, object message)
		{
			tracer.Verbose(message);
			tracer.Verbose(MessagePrefix + message);
		}

		public static void UserVerbose(this ITracer tracer, string format, params object[] args)
		{
			tracer.Verbose(format, args);
			tracer.Verbose(MessagePrefix + format, args);
		}

		public static void UserVerbose(this ITracer tracer, Exception exception, object message)
		{
			tracer.Verbose(exception, message);
			tracer.Verbose(MessagePrefix + message);
		}

		public static void UserVerbose(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Verbose(exception, format, args);
			tracer.Verbose(MessagePrefix + format, args);
		}

		public static void UserCritical(this ITracer tracer, object message)
		{
			tracer.Critical(message);
			tracer.Critical(MessagePrefix + message);
		}

		public static void UserCritical(this ITracer tracer, string format, params object[] args)
		{
			tracer.Critical(format, args);
			tracer.Critical(MessagePrefix + format, args);
		}

		public static void UserCritical(this ITracer tracer, Exception exception, object message)
		{
			tracer.Critical(exception, message);
			tracer.Critical(MessagePrefix + message);
		}

		public static void UserCritical(this ITracer tracer, Exception exception, string format, params object[] args)
		{
			tracer.Critical(exception, format, args);
			tracer.Critical(MessagePrefix + format, args);
		}

		/// <summary>
		/// Unlike the logging methods, this writes no plain entry. It writes only the prefixed Info
		/// line, then starts the activity under the unprefixed text, which the caller ends by
		/// disposing the result.
		/// </summary>
		public static IDisposable StartUserActivity(this ITracer tracer, string format, params object[] args)
		{
			tracer.Info(MessagePrefix + format, args);
			return tracer.StartActivity(format, args);
		}

		public static IDisposable StartUserActivity(this ITracer tracer, string displayName)
		{
			tracer.Info(MessagePrefix + displayName);
			return tracer.StartActivity(displayName);
		}
	}
}
