/*
 * An extension method on the core profiler that reads the running App's UserSettings and writes
 * them into runner.Options. The snapshot mode is chosen first, then the target name, then the
 * call-depth and sampling values are copied.
 */
using System;
using System.Windows;
using JalteDor.Core;

namespace JalteDor.Windows
{
    public static class ProfilerExtensionClass
    {
        /// <summary>
        /// Sets the profiler options based on the user's settings
        /// </summary>
        /// <param name="runner">The profiler instance to apply the settings to</param>
        /// <param name="processOrFileName">Either the executable filename or the process to profile</param>
        /// <exception cref="ArgumentException">Thrown if the current application's type is not <see cref="App"/></exception>
        public static void SetupProfilerOptions(this Core.Profiler runner, string processOrFileName)
        {
            var app = Application.Current as App;
            // Application.Current is null, or is not an App, so UserSettings cannot be read and
            // the method stops before touching any option.
            if (app == null)
            {
                throw new ArgumentException();
            }

            string name = processOrFileName;            

            runner.Options.HeapShot = true;

            if (app.UserSettings.AutoSnapShots)
            {
                if (app.UserSettings.SnapShotOnGC)
                {
                    runner.Options.HeapShotMode = HeapShotMode.OnGC;
                }
                else
                {
                    // Seconds are multiplied by 1000, so a setting of 5 becomes 5000; in the other
                    // modes HeapShotFrequency keeps whatever value it already had.
                    runner.Options.HeapShotFrequency = app.UserSettings.SnapshotFrequency * 1000;
                    runner.Options.HeapShotMode = HeapShotMode.Frequency;
                }
            }
            else
            {
                runner.Options.HeapShotMode = HeapShotMode.Manual;
            }            

            // A blank or whitespace-only name leaves any ExecutableFileName already set in place.
            if (name.Length > 0 && !string.IsNullOrWhiteSpace(name))
            {                
                runner.Options.ExecutableFileName = name;
            }

            runner.Options.CallDepth = app.UserSettings.CallDepth;
            runner.Options.MaxFrames = app.UserSettings.MaxFrames;
            // The setting is cast to the uint type that SampleCycleFreq expects.
            runner.Options.SampleCycleFreq = (uint)app.UserSettings.SamplesPerSecond;
            runner.Options.SamplingMode = app.UserSettings.SamplingMode;
        }
    }
}
