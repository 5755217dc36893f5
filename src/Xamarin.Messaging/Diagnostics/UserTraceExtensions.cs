/*
 * Sends each user-facing trace message to the ITracer twice at the same level: once unchanged and
 * once with "!" in front. One copy stays in the ordinary log, and a listener that watches for the
 * prefix can show the other to the user. When an exception is given, only the unprefixed copy
 * carries it; the prefixed copy has the text alone. The conditional warning variants always write
 * the plain copy but add the prefixed one only when the caller marks the warning as user visible.
 * The activity helpers write only the prefixed line before starting the activity.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Xamarin.Messaging.Diagnostics
{
    public static class UserTraceExtensions
    {
        /// <summary>
        /// This prefix is public, unlike the system prefix, so code outside this assembly can
        /// recognise or strip user messages.
        /// </summary>
        public const string MessagePrefix = "!";

        public static void UserError(this ITracer tracer, object message)
        {
            tracer.Error(message);
            tracer.Error(MessagePrefix + message);
        }

        /// <summary>
        /// Example: format "Copying {0}" with "app.ipa" writes "Copying app.ipa" and then "!Copying
        /// app.ipa". Both copies use the same arguments, so the two lines always agree.
        /// </summary>
        public static void UserError(this ITracer tracer, string format, params object[] args)
        {
            tracer.Error(format, args);
            tracer.Error(MessagePrefix + format, args);
        }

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
        /// With isUserVisible false this behaves like a plain Warn; with true it behaves like
        /// UserWarn and writes both copies.
        /// </summary>
        public static void UserWarnConditional(this ITracer tracer, bool isUserVisible, string format, params object[] args)
        {
            tracer.Warn(format, args);
            if (isUserVisible)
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
        /// Follows the same rule as the format variant: the exception always reaches the plain log,
        /// and the prefixed message is added only when isUserVisble is true.
        /// </summary>
        public static void UserWarnConditional(this ITracer tracer, bool isUserVisble, Exception exception, object message)
        {
            tracer.Warn(exception, message);
            if (isUserVisble)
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

        /// <summary>
        /// Critical uses the same order as the other levels: the plain entry first, then the
        /// prefixed entry.
        /// </summary>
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
        /// Unlike the level methods, this writes no unprefixed Info line. The unprefixed name
        /// appears only through the activity started afterwards, whose handle is returned for the
        /// caller to dispose.
        /// </summary>
        public static IDisposable StartUserActivity(this ITracer tracer, string format, params object[] args)
        {
            tracer.Info(MessagePrefix + format, args);
            return tracer.StartActivity(format, args);
        }

        /// <summary>
        /// A null or empty displayName still writes a line containing just the prefix, because
        /// string concatenation treats null as empty.
        /// </summary>
        public static IDisposable StartUserActivity(this ITracer tracer, string displayName)
        {
            tracer.Info(MessagePrefix + displayName);
            return tracer.StartActivity(displayName);
        }
    }
}
