// The counters that TimerCounter and Counters (folder 042) build on: a named counter with its category and
// recorded values, one timed operation's value, and the service that registers counters by key and says
// whether instrumentation and benchmarking are on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;

namespace JalteDor.Core.Framework.Instrumentation
{
    /// <summary>
    /// Each Counter stores the category it was created with; a later registration under the same
    /// name does not change it.
    /// </summary>
    public enum CounterCategory { Telemetry, Benchmark }

    public delegate void TimerOperationDelegate(TimerCounterValue value);

    /// <summary>
    /// Values grows by one entry per AddValue call and nothing here clears it; only derived
    /// counters can add, since AddValue is protected.
    /// </summary>
    public class Counter
    {
        public Counter(string name, CounterCategory category)
        {
            Name = name;
            Category = category;
        }

        public string Name { get; }

        public CounterCategory Category { get; }

        public List<object> Values { get; } = new List<object>();

        protected void AddValue(object value) => Values.Add(value);
    }

    /// <summary>
    /// Begin must come before End: it records the managed heap total and starts the stopwatch, and
    /// End stops it and takes the difference.
    /// </summary>
    public class TimerCounterValue
    {
        readonly Stopwatch watch = new Stopwatch();
        long startMemory;

        public TimerCounter Counter { get; set; }

        /// <summary>
        /// Read before End, Duration keeps growing because the stopwatch is still running.
        /// </summary>
        public TimeSpan Duration => watch.Elapsed;

        public long MemoryUsed { get; private set; }

        public double Value { get; private set; }

        public bool Success { get; private set; }

        public string Message { get; private set; }

        public void Begin()
        {
            startMemory = GC.GetTotalMemory(false);
            watch.Start();
        }

        public void End(double value, bool success, string message)
        {
            watch.Stop();
            // This can be negative when a collection runs in between: 10,000,000 bytes at Begin
            // and 9,500,000 at End gives -500,000.
            MemoryUsed = GC.GetTotalMemory(false) - startMemory;
            Value = value;
            Success = success;
            Message = message;
        }
    }

    public static class InstrumentationService
    {
        /// <summary>
        /// Counters are keyed by name, so a duplicate name returns the counter first made, with
        /// that call's category and type.
        /// </summary>
        static readonly ConcurrentDictionary<string, Counter> counters = new ConcurrentDictionary<string, Counter>();

        public static bool IsEnabled { get; set; } = true;

        public static bool IsBenchmarkEnabled { get; set; }

        public static Counter RegisterCounter(string name, CounterCategory category) =>
            counters.GetOrAdd(name, key => new Counter(key, category));

        /// <summary>
        /// If the name was first registered through RegisterCounter, the stored object is a plain
        /// Counter and this cast throws InvalidCastException.
        /// </summary>
        public static TimerCounter RegisterTimerCounter(string name, CounterCategory category) =>
            (TimerCounter)counters.GetOrAdd(name, key => new TimerCounter(key, category));
    }
}
