/*
 * Marks trace output as internal system traffic by adding "$" to the front of the message or
 * format string, then passing it to the ITracer at the matching level. A listener can call
 * IsSystemMessage to tell these entries apart from ordinary and user-facing ones. The only shared
 * state is the prefix constant. The activity helpers log the prefixed name at Info level first and
 * then start an unprefixed activity, so the marker line comes before the activity begins.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Xamarin.Messaging.Diagnostics
{
    public static class SystemTraceExtensions
    {
        internal const string MessagePrefix = "$";

        /// <summary>
        /// Returns false for null or empty input. Otherwise it returns true only when the text
        /// begins with the prefix, so "$Connecting" matches and "Connecting $" does not.
        /// </summary>
        public static bool IsSystemMessage(string message)
        {
            return !String.IsNullOrEmpty(message) && message.StartsWith(MessagePrefix);
        }

        public static void SystemError(this ITracer tracer, object message)
        {
            tracer.Error(MessagePrefix + message);
        }

        /// <summary>
        /// The prefix is joined to the format string itself, so "$Sent {0}" with "ping" is written
        /// as "$Sent ping".
        /// </summary>
        public static void SystemError(this ITracer tracer, string format, params object[] args)
        {
            tracer.Error(MessagePrefix + format, args);
        }

        public static void SystemError(this ITracer tracer, Exception exception, object message)
        {
            tracer.Error(exception, MessagePrefix + message);
        }

        public static void SystemError(this ITracer tracer, Exception exception, string format, params object[] args)
        {
            tracer.Error(exception, MessagePrefix + format, args);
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
            tracer.Warn(exception, MessagePrefix + message);
        }

        public static void SystemWarn(this ITracer tracer, Exception exception, string format, params object[] args)
        {
            tracer.Warn(exception, MessagePrefix + format, args);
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
            tracer.Info(exception, MessagePrefix + message);
        }

        public static void SystemInfo(this ITracer tracer, Exception exception, string format, params object[] args)
        {
            tracer.Info(exception, MessagePrefix + format, args);
        }

        public static IDisposable StartSystemActivity(this ITracer tracer, string format, params object[] args)
        {
          
            // Logging comes first so the prefixed line appears before the activity starts; the
            // activity's own name carries no prefix.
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
