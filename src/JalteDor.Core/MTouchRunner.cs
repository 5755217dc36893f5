// Runs an app under the Mono log profiler through mtouch, the launcher tool of the build host: mtouch
// starts the app on the simulator or a device with the profiler told to write its log to OutputFile and
// to take commands (such as "heapshot") on ProfilerPort. Each output line and the exit code are raised as events.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using JalteDor.Core.Framework;

namespace JalteDor.Core.Platforms.iOS
{
    public class MTouchRunner
    {
        // mtouch is looked up on PATH unless the MTOUCH environment variable names it.
        public static string MTouchPath { get; set; } = Environment.GetEnvironmentVariable("MTOUCH") ?? "mtouch";

        readonly Process process = new Process();

        public MTouchRunner(ProfileOptions options, bool useSimulator, int profilerPort, string outputFile)
        {
            OutputFile = outputFile;
            process.StartInfo = new ProcessStartInfo(MTouchPath) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            process.StartInfo.ArgumentList.Add((useSimulator ? "--launchsim=" : "--launchdev=") + options.ExecutableFileName);
            process.StartInfo.ArgumentList.Add($"--setenv=MONO_ENV_OPTIONS=--profile=log:port={profilerPort},output={outputFile}");
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) OutputReceived?.Invoke(e.Data); };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) OutputReceived?.Invoke(e.Data); };
        }

        public string OutputFile { get; }

        public event Action<string> OutputReceived;

        // Completes with the app's exit code once it has ended.
        public Task<int> Exited { get; private set; }

        public void Start()
        {
            process.Start();
            Exited = ProcessExtensions.WaitForExitAsync(process);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public Task<int> StopAsync()
        {
            if (!process.HasExited)
                process.Kill(true);
            return Exited;
        }
    }
}
