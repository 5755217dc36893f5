/*
 * Declares a native callback signature taking a dictionary handle and a context pointer.
 */
using System;

using NativeHandle = System.IntPtr;

namespace Xamarin.MacDev
{
	internal unsafe delegate void ProgressCallback(IntPtr dict, IntPtr context);
}
