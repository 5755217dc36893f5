/*
 * Times individual operations and keeps running statistics about them. Begin creates a
 * TimerCounterValue, passes it to AddValue, starts it and raises OperationStarted. End finishes a
 * value, folds its duration and memory use into totals, minimums and maximums, then raises
 * OperationEnded. Both do nothing while instrumentation is off, or for benchmark counters while
 * benchmarking is off, and Begin then returns null.
 */
using System;

namespace JalteDor.Core.Framework.Instrumentation
{
    public class TimerCounter : Counter
    {
        /// <summary>
        /// Starts at long.MaxValue so the first ended operation always replaces it.
        /// </summary>
        public long MinMemoryUsed
        {
            get;
            private set;
        } = long.MaxValue;

        public TimerCounter(string name, CounterCategory category)
            : base(name, category)
        {
        }

        public event TimerOperationDelegate OperationStarted;

        public event TimerOperationDelegate OperationEnded;

        public TimerCounterValue Begin()
        {
            if (!InstrumentationService.IsEnabled ||
                (Category == CounterCategory.Benchmark && !InstrumentationService.IsBenchmarkEnabled))
                return null;

            var value = new TimerCounterValue
            {
                Counter = this
            };

            AddValue(value);

            value.Begin();

            OperationStarted?.Invoke(value);

            return value;
        }

        public void End(TimerCounterValue value, double v, bool success, string message)
        {
            if (!InstrumentationService.IsEnabled ||
                (Category == CounterCategory.Benchmark && !InstrumentationService.IsBenchmarkEnabled))
                return;

            value.End(v, success, message);

            TotalDuration += value.Duration;
            // Zero marks an unset minimum, so the first ended operation always sets it.
            if (MinDuration == TimeSpan.Zero || value.Duration < MinDuration)
                MinDuration = value.Duration;

            if (value.Duration > MaxDuration)
                MaxDuration = value.Duration;

            TotalMemoryUsed += value.MemoryUsed;

            if (value.MemoryUsed < MinMemoryUsed)
                MinMemoryUsed = value.MemoryUsed;

            if (value.MemoryUsed > MaxMemoryUsed)
                MaxMemoryUsed = value.MemoryUsed;

            OperationEnded?.Invoke(value);
        }

        public TimeSpan TotalDuration
        {
            get;
            private set;
        }

        public TimeSpan MinDuration
        {
            get;
            private set;
        }

        public TimeSpan MaxDuration
        {
            get;
            private set;
        }

        /// <summary>
        /// Tick division truncates: 10 ms (100000 ticks) over 3 values gives 33333 ticks. It
        /// returns zero when there are no values.
        /// </summary>
        public TimeSpan AverageDuration => (Values?.Count ?? 0) > 0 ? TimeSpan.FromTicks(TotalDuration.Ticks / Values.Count) : TimeSpan.Zero;

        public long TotalMemoryUsed
        {
            get;
            private set;
        }

        public long MaxMemoryUsed
        {
            get;
            private set;
        }

        /// <summary>
        /// Integer division truncates, so 1000 bytes over 3 values averages 333. It is zero when
        /// there are no values.
        /// </summary>
        public long AverageMemoryUsed => (Values?.Count ?? 0) > 0 ? TotalMemoryUsed / Values.Count : 0;
    }
}
