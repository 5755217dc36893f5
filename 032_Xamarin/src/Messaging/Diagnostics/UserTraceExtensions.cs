/*
 * Writes each message to an ITracer twice at the same level: once as given, for the logs, and once
 * with MessagePrefix in front, which marks the line as user-visible output. There are overloads
 * for Error, Warn, Info, Verbose and Critical. Each takes either an object or a format with
 * arguments, with or without an exception. Only the plain copy carries the exception, and the
 * prefixed copy is text alone. The Conditional variants can drop the prefixed copy, and
 * StartUserActivity pairs a prefixed Info line with a tracer activity.
 */
using System;

namespace Xamarin.Messaging.Diagnostics
{
    /// <summary>
    ///     To be used to show user messages for build duration. Users love to jump straight into logs.
    /// </summary>
    public static class UserTraceExtensions
    {
        /// <summary>
        /// Because this is a const, its value is compiled into callers in other assemblies, so
        /// changing it means rebuilding them too. The prefix has no braces, so putting it in front
        /// of a format string leaves that string's placeholders as they were.
        /// </summary>
        public const string MessagePrefix = "!";

        /// <summary>
        /// The plain line is written first and the prefixed one second. The prefixed line comes
        /// from string interpolation, so a null message gives a line that is just "!".
        /// </summary>
        public static void UserError(this ITracer tracer, object message)
        {
            tracer.Error(message);
            tracer.Error($"{MessagePrefix}{message}");
        }

        /// <summary>
        /// The prefix is added to the format before formatting. For example, UserError("Copy {0}
        /// failed", "a.dll") writes "Copy a.dll failed" and then "!Copy a.dll failed".
        /// </summary>
        public static void UserError(this ITracer tracer, string format, params object[] args)
        {
            tracer.Error(format, args);
            tracer.Error($"{MessagePrefix}{format}", args);
        }

        /// <summary>
        /// The exception goes only to the plain line, so the prefixed line shows the message
        /// without any exception details.
        /// </summary>
        public static void UserError(this ITracer tracer, Exception exception, object message)
        {
            tracer.Error(exception, message);
            tracer.Error($"{MessagePrefix}{message}");
        }

        public static void UserError(this ITracer tracer, Exception exception, string format, params object[] args)
        {
            tracer.Error(exception, format, args);
            tracer.Error($"{MessagePrefix}{format}", args);
        }

        public static void UserWarn(this ITracer tracer, object message)
        {
            tracer.Warn(message);
            tracer.Warn($"{MessagePrefix}{message}");
        }

        public static void UserWarn(this ITracer tracer, string format, params object[] args)
        {
            tracer.Warn(format, args);
            tracer.Warn($"{MessagePrefix}{format}", args);
        }

        /// <summary>
        /// The plain line is always written, and isUserVisible only decides whether the prefixed
        /// copy follows it.
        /// </summary>
        public static void UserWarnConditional(this ITracer tracer, bool isUserVisible, string format,
            params object[] args)
        {
            tracer.Warn(format, args);
            if (isUserVisible)
            {
                tracer.Warn($"{MessagePrefix}{format}", args);
            }
        }

        public static void UserWarn(this ITracer tracer, Exception exception, object message)
        {
            tracer.Warn(exception, message);
            tracer.Warn($"{MessagePrefix}{message}");
        }

        /// <summary>
        /// This follows the same rule as the format overload above, with the exception kept on the
        /// plain line only.
        /// </summary>
        public static void UserWarnConditional(this ITracer tracer, bool isUserVisble, Exception exception,
            object message)
        {
            tracer.Warn(exception, message);
            if (isUserVisble)
            {
                tracer.Warn($"{MessagePrefix}{message}");
            }
        }

        public static void UserWarn(this ITracer tracer, Exception exception, string format, params object[] args)
        {
            tracer.Warn(exception, format, args);
            tracer.Warn($"{MessagePrefix}{format}", args);
        }

        public static void UserInfo(this ITracer tracer, object message)
        {
            tracer.Info(message);
            tracer.Info($"{MessagePrefix}{message}");
        }

        public static void UserInfo(this ITracer tracer, string format, params object[] args)
        {
            tracer.Info(format, args);
            tracer.Info($"{MessagePrefix}{format}", args);
        }

        public static void UserInfo(this ITracer tracer, Exception exception, object message)
        {
            tracer.Info(exception, message);
            tracer.Info($"{MessagePrefix}{message}");
        }

        public static void UserInfo(this ITracer tracer, Exception exception, string format, params object[] args)
        {
            tracer.Info(exception, format, args);
            tracer.Info($"{MessagePrefix}{format}", args);
        }

        public static void UserVerbose(this ITracer tracer, object message)
        {
            tracer.Verbose(message);
            tracer.Verbose($"{MessagePrefix}{message}");
        }

        public static void UserVerbose(this ITracer tracer, string format, params object[] args)
        {
            tracer.Verbose(format, args);
            tracer.Verbose($"{MessagePrefix}{format}", args);
        }

        public static void UserVerbose(this ITracer tracer, Exception exception, object message)
        {
            tracer.Verbose(exception, message);
            tracer.Verbose($"{MessagePrefix}{message}");
        }

        public static void UserVerbose(this ITracer tracer, Exception exception, string format, params object[] args)
        {
            tracer.Verbose(exception, format, args);
            tracer.Verbose($"{MessagePrefix}{format}", args);
        }

        public static void UserCritical(this ITracer tracer, object message)
        {
            tracer.Critical(message);
            tracer.Critical($"{MessagePrefix}{message}");
        }

        public static void UserCritical(this ITracer tracer, string format, params object[] args)
        {
            tracer.Critical(format, args);
            tracer.Critical($"{MessagePrefix}{format}", args);
        }

        public static void UserCritical(this ITracer tracer, Exception exception, object message)
        {
            tracer.Critical(exception, message);
            tracer.Critical($"{MessagePrefix}{message}");
        }

        public static void UserCritical(this ITracer tracer, Exception exception, string format, params object[] args)
        {
            tracer.Critical(exception, format, args);
            tracer.Critical($"{MessagePrefix}{format}", args);
        }

        /// <summary>
        /// The prefixed Info line is written before the activity starts, and the activity itself
        /// gets the unprefixed text. The caller owns the returned IDisposable and disposes it to
        /// end the activity.
        /// </summary>
        public static IDisposable StartUserActivity(this ITracer tracer, string format, params object[] args)
        {
            tracer.Info($"{MessagePrefix}{format}", args);
            return tracer.StartActivity(format, args);
        }

        /// <summary>
        /// This works like the format overload but takes a ready display name instead of a format
        /// with arguments.
        /// </summary>
        public static IDisposable StartUserActivity(this ITracer tracer, string displayName)
        {
            tracer.Info($"{MessagePrefix}{displayName}");
            return tracer.StartActivity(displayName);
        }
    }
}
