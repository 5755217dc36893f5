/*
 * Attaches to a process with ptrace and keeps it running until it exits. Each stop signal is
 * passed back to the process with a continue request. Failures of ptrace or waitpid are printed
 * with their strerror text, and the loop then returns.
 */
using System;
using System.Runtime.InteropServices;
using Xamarin.Utils;

namespace Xamarin.MacDev {

	static class PTrace {
		[DllImport ("/usr/lib/libc.dylib", EntryPoint = "ptrace", SetLastError = true)]
		static extern int ptrace (Request request, int pid, IntPtr addr, int data);

		[DllImport ("/usr/lib/libc.dylib", EntryPoint = "waitpid", SetLastError = true)]
		static extern int waitpid (int pid, ref int stat_loc, int options);

		public static void AttachAndContinueLoop (int pid)
		{
			var r = ptrace (Request.Attach, pid, IntPtr.Zero, 0);
			if (r == -1) {
				Console.WriteLine ("Could not ptrace pid {0}: {1}", pid, Marshal.PtrToStringAuto (MacServices.strerror (Marshal.GetLastWin32Error ())));
				return;
			}

			LoggingService.LogInfo ("Attached to {0}", pid);

			while (true) {
				int result = 0;
				r = waitpid (pid, ref result, 0);
				if (r == -1) {
					Console.WriteLine ("waitpid failed for pid {0}: {1}", pid, Marshal.PtrToStringAuto (MacServices.strerror (Marshal.GetLastWin32Error ())));
					return;
				}
				// The low 7 bits of the status are decoded as in the POSIX wait macros. 0x7F means
				// the process is stopped and the signal is in the next byte: status 0x137F gives
				// signal 0x13. Zero means a normal exit with the code in bits 8–15: status 0x0300
				// gives exit code 3. Any other value is the number of the signal that killed the
				// process.
				var status = result & 0x7F;
				LoggingService.LogInfo ("waitpid ({0}, out {2} = 0x{3}) => {1} WSTATUS: {4}", r, pid, result, result.ToString ("x"), status);
				if (status == 0x7F) {
					var signal = result >> 8;
					LoggingService.LogInfo ("Received signal {0} for pid {1}", signal, pid);
					// An address of 1 resumes the process where it stopped. The stop signal is
					// passed as data, so the process still receives it.
					r = ptrace (Request.Continue, pid, new IntPtr (1), signal);
				} else if (status == 0) {
					var code = (result >> 8) & 0xFF;
					LoggingService.LogInfo ("Process terminated with exit code {0}", code);
					break;
				} else {
					var signal = (int) status;
					LoggingService.LogInfo ("Process terminated due to signal {0}", signal);
					break;
				}

				if (r == -1) {
					Console.WriteLine ("ptrace (CONTINUE) failed for pid {0}: {1}", pid, Marshal.PtrToStringAuto (MacServices.strerror (Marshal.GetLastWin32Error ())));
					return;
				}
			}
		}

		enum Request : int {
			TraceMe = 0,
			Continue = 7,
			Step = 9,
			Attach = 10,
			Detach = 11,
			DenyAttach = 31,
		}
	}
}
