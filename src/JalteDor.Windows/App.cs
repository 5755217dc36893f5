// The profiler window's start, on Windows: `JalteDor.Windows -port=N [-host=H] [-app=PATH] [-forwardPort=N] [-simulator]`
// connects to the broker that the build host's profiler agent uses and shows the window of one session, whose
// target is the app at PATH.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DevTools;
using JalteDor.Instruments;
using JalteDor.Windows.Models.Instruments.Allocations;
using JalteDor.Windows.Models.Instruments.TimeProfiler;
using JalteDor.Windows.ViewModels;

namespace JalteDor.Windows
{
    public class App : Application
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var client = Task.Run(async () =>
                await (await Program.ConnectAsync("JalteDor" + Guid.NewGuid().ToString("N"), int.Parse(Program.Option(args, "port") ?? "1883"), Program.Option(args, "host") ?? "127.0.0.1")).ConnectAsync()).Result;
            var runner = new Core.Profiler(client)
            {
                Options = new JalteDor.Core.ProfileOptions { ApplicationType = JalteDor.Core.PlatformType.ios, ExecutableFileName = Program.Option(args, "app") },
                ForwardPort = int.Parse(Program.Option(args, "forwardPort") ?? "0"),
                UseLocalSimulator = args.Contains("-simulator"),
            };
            var session = new SessionViewModel(runner, new Instrument[] { new WindowsAllocationsInstrument(runner), new WindowsTimeInstrument(runner), new WindowsCyclesInstrument(runner) });
            new App().Run(new MainWindow(new MainWindowViewModel(session)));
        }
    }
}
