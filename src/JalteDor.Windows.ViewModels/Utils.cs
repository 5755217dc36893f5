// Helpers of the profiler window.
using System.Diagnostics;
using System.IO;
using Xamarin.Messaging;

namespace JalteDor.Core
{
    public static class Utils
    {
        // Opens the folder that the messaging logs are written to.
        public static void OpenLogDirectory()
        {
            var folder = Directory.CreateDirectory(MessagingContext.GetXmaLogsPath()).FullName;
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
    }
}
