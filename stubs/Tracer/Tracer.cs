// Stand-in for the Tracer library (ITracer, Tracer, Tracer.Configuration, in the global namespace as the
// callers use them), which no package registry serves: a tracer named after a type writes each event to the TraceSource of that name
// and of every dotted prefix of it ("A.B.C", "A.B", "A"), so a listener or level set on "Xamarin" sees
// the events of every tracer below it.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;

public interface ITracer
{
    void Trace(TraceEventType type, object message);

    void Trace(TraceEventType type, string format, params object[] args);

    void Trace(TraceEventType type, Exception exception, object message);

    void Trace(TraceEventType type, Exception exception, string format, params object[] args);
}

public interface ITracingConfiguration
{
    void SetTracingLevel(string sourceName, SourceLevels level);

    void AddListener(string sourceName, TraceListener listener);

    void RemoveListener(string sourceName, TraceListener listener);

    TraceSource GetSource(string sourceName);
}

public static class Tracer
{
    static readonly TracingConfiguration configuration = new TracingConfiguration();

    public static ITracingConfiguration Configuration => configuration;

    public static ITracer Get<T>() => Get(typeof(T));

    public static ITracer Get(Type type) => Get(type.FullName.Replace('+', '.'));

    public static ITracer Get(string name) => new SourceTracer(name);

    class TracingConfiguration : ITracingConfiguration
    {
        readonly ConcurrentDictionary<string, TraceSource> sources = new ConcurrentDictionary<string, TraceSource>();

        public TraceSource GetSource(string sourceName) => sources.GetOrAdd(sourceName, name =>
        {
            var source = new TraceSource(name, SourceLevels.Off);
            source.Listeners.Clear();
            return source;
        });

        public void SetTracingLevel(string sourceName, SourceLevels level) => GetSource(sourceName).Switch.Level = level;

        public void AddListener(string sourceName, TraceListener listener) => GetSource(sourceName).Listeners.Add(listener);

        public void RemoveListener(string sourceName, TraceListener listener) => GetSource(sourceName).Listeners.Remove(listener);
    }

    class SourceTracer : ITracer
    {
        readonly string[] names;

        public SourceTracer(string name)
        {
            var parts = name.Split('.');
            names = Enumerable.Range(1, parts.Length).Reverse().Select(count => string.Join(".", parts.Take(count))).ToArray();
        }

        public void Trace(TraceEventType type, object message) => Write(type, Convert.ToString(message));

        public void Trace(TraceEventType type, string format, params object[] args) =>
            Write(type, args == null || args.Length == 0 ? format : string.Format(format, args));

        public void Trace(TraceEventType type, Exception exception, object message) =>
            Write(type, message + Environment.NewLine + exception);

        public void Trace(TraceEventType type, Exception exception, string format, params object[] args) =>
            Trace(type, exception, (object)(args == null || args.Length == 0 ? format : string.Format(format, args)));

        void Write(TraceEventType type, string message)
        {
            foreach (var name in names)
            {
                var source = configuration.GetSource(name);
                if (source.Listeners.Count > 0 && source.Switch.ShouldTrace(type))
                {
                    source.TraceEvent(type, 0, message);
                    source.Flush();
                }
            }
        }
    }
}

public static class TracerExtensions
{
    public static void Critical(this ITracer tracer, object message) => tracer.Trace(TraceEventType.Critical, message);
    public static void Critical(this ITracer tracer, string format, params object[] args) => tracer.Trace(TraceEventType.Critical, format, args);
    public static void Critical(this ITracer tracer, Exception exception, object message) => tracer.Trace(TraceEventType.Critical, exception, message);
    public static void Critical(this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace(TraceEventType.Critical, exception, format, args);

    public static void Error(this ITracer tracer, object message) => tracer.Trace(TraceEventType.Error, message);
    public static void Error(this ITracer tracer, string format, params object[] args) => tracer.Trace(TraceEventType.Error, format, args);
    public static void Error(this ITracer tracer, Exception exception, object message) => tracer.Trace(TraceEventType.Error, exception, message);
    public static void Error(this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace(TraceEventType.Error, exception, format, args);

    public static void Warn(this ITracer tracer, object message) => tracer.Trace(TraceEventType.Warning, message);
    public static void Warn(this ITracer tracer, string format, params object[] args) => tracer.Trace(TraceEventType.Warning, format, args);
    public static void Warn(this ITracer tracer, Exception exception, object message) => tracer.Trace(TraceEventType.Warning, exception, message);
    public static void Warn(this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace(TraceEventType.Warning, exception, format, args);

    public static void Info(this ITracer tracer, object message) => tracer.Trace(TraceEventType.Information, message);
    public static void Info(this ITracer tracer, string format, params object[] args) => tracer.Trace(TraceEventType.Information, format, args);
    public static void Info(this ITracer tracer, Exception exception, object message) => tracer.Trace(TraceEventType.Information, exception, message);
    public static void Info(this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace(TraceEventType.Information, exception, format, args);

    public static void Verbose(this ITracer tracer, object message) => tracer.Trace(TraceEventType.Verbose, message);
    public static void Verbose(this ITracer tracer, string format, params object[] args) => tracer.Trace(TraceEventType.Verbose, format, args);
    public static void Verbose(this ITracer tracer, Exception exception, object message) => tracer.Trace(TraceEventType.Verbose, exception, message);
    public static void Verbose(this ITracer tracer, Exception exception, string format, params object[] args) => tracer.Trace(TraceEventType.Verbose, exception, format, args);

    // An activity traces its start and its end (when disposed) around the work it names.
    public static IDisposable StartActivity(this ITracer tracer, string format, params object[] args)
    {
        var name = args == null || args.Length == 0 ? format : string.Format(format, args);
        tracer.Trace(TraceEventType.Start, name);
        return new Activity(() => tracer.Trace(TraceEventType.Stop, name));
    }

    public static IDisposable StartActivity(this ITracer tracer, string displayName) => StartActivity(tracer, displayName, null);

    class Activity : IDisposable
    {
        Action stop;

        public Activity(Action stop) => this.stop = stop;

        public void Dispose()
        {
            stop?.Invoke();
            stop = null;
        }
    }
}
