/*
 * Declares a sequential struct whose six pointer-sized fields match the basic process information
 * block that ntdll's NtQueryInformationProcess fills in. After the call, a caller can read
 * InheritedFromUniqueProcessId as the parent process id.
 */
using System;
using System.Runtime.InteropServices;

namespace System.Diagnostics
{
    /// <summary>
    /// A utility class to determine a process parent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ParentProcessInfo
    {
        internal IntPtr Reserved1;
        internal IntPtr PebBaseAddress;
        internal IntPtr Reserved2_0;
        internal IntPtr Reserved2_1;
        internal IntPtr UniqueProcessId;
        internal IntPtr InheritedFromUniqueProcessId;

        [DllImport("ntdll.dll")]
        internal static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ParentProcessInfo processInformation, int processInformationLength, out int returnLength);
    }
}
