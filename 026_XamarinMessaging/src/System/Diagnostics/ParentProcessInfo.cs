/*
 * Layout of the basic information block that Windows' ntdll NtQueryInformationProcess fills.
 * InheritedFromUniqueProcessId holds the parent process id. The fields must keep this order and
 * pointer size, because the native call writes them by position.
 */
using System;
using System.Runtime.InteropServices;

namespace System.Diagnostics
{
	struct ParentProcessInfo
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
