/*
 * Mirrors the layout of the Windows PROCESS_BASIC_INFORMATION structure, which a P/Invoke call to
 * NtQueryInformationProcess in ntdll fills by reference. After the call,
 * InheritedFromUniqueProcessId holds the parent process id.
 */
using System;
using System.Runtime.InteropServices;

namespace System.Diagnostics
{
    // A Minimal declaration of the PROCESS_BASIC_INFORMATION type from http://msdn.microsoft.com/en-us/library/aa813706(VS.85).aspx    
    struct ParentProcessInfo
    {
        /// <summary>
        /// The field order and the IntPtr sizes must match the native structure, because the native
        /// call writes straight into this sequential layout.
        /// </summary>
        internal IntPtr Reserved1;
        internal IntPtr PebBaseAddress;
        internal IntPtr Reserved2_0;
        internal IntPtr Reserved2_1;
        internal IntPtr UniqueProcessId;
        internal IntPtr InheritedFromUniqueProcessId;

        [DllImport("ntdll.dll")]
        internal static extern int NtQueryInformationProcess(
            IntPtr processHandle,
            int processInformationClass,
            ref ParentProcessInfo processInformation,
            int processInformationLength,
            out int returnLength);
    }
}
