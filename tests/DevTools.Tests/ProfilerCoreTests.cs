/*
 * Unit tests for two profiler core pieces: a timer counter's registration and duration totals, and
 * the license check that reads license tool output. Neither needs a broker or another process.
 */
using System;
using System.Threading;
using JalteDor.Core.Framework.Instrumentation;
using JalteDor.Core.Platforms;
using Xunit;

namespace DevTools.Tests
{
    public class ProfilerCoreTests
    {
        [Fact]
        public void Timer_counter_folds_each_operation_into_its_totals()
        {
            var counter = InstrumentationService.RegisterTimerCounter("test/timer", CounterCategory.Telemetry);
            // Registering the same name and category again returns the same counter object.
            Assert.Same(counter, InstrumentationService.RegisterTimerCounter("test/timer", CounterCategory.Telemetry));
            var slow = counter.Begin();
            // The sleep makes the first operation the slower one, so the expected minimum and
            // maximum are known.
            Thread.Sleep(30);
            counter.End(slow, 1, true, null);
            var fast = counter.Begin();
            counter.End(fast, 2, true, null);

            Assert.Equal(2, counter.Values.Count);
            Assert.Equal(slow.Duration + fast.Duration, counter.TotalDuration);
            Assert.Equal((fast.Duration, slow.Duration), (counter.MinDuration, counter.MaxDuration));
            // The average is the total ticks divided by the two recorded operations.
            Assert.Equal(TimeSpan.FromTicks(counter.TotalDuration.Ticks / 2), counter.AverageDuration);
            // A counter in the Benchmark category hands back null from Begin.
            Assert.Null(InstrumentationService.RegisterTimerCounter("test/benchmark", CounterCategory.Benchmark).Begin());
        }

        [Fact]
        public void License_output_of_another_product_an_expired_or_no_license_is_inactive()
        {
            var future = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd");
            // Each case is Inactive: a different product, a date in the past, null output, and
            // output with no license line.
            Assert.Equal(LicenseStatus.Inactive, ProfilingPlatformExtensions.CheckLicenseOutput($"License: Pro-Platform-Yearly expires {future}", "Enterprise-Platform-Yearly", new[] { "enterprise" }));
            Assert.Equal(LicenseStatus.Inactive, ProfilingPlatformExtensions.CheckLicenseOutput("License: Enterprise-Platform-Yearly expires 2018-10-08", "Enterprise-Platform-Yearly", new[] { "enterprise" }));
            Assert.Equal(LicenseStatus.Inactive, ProfilingPlatformExtensions.CheckLicenseOutput(null, "Enterprise-Platform-Yearly", new[] { "enterprise" }));
            Assert.Equal(LicenseStatus.Inactive, ProfilingPlatformExtensions.CheckLicenseOutput("no license", "Enterprise-Platform-Yearly", new[] { "enterprise" }));
        }
    }
}
