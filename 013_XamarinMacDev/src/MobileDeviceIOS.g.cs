using System;
using Foundation;
using ObjCRuntime;
using CoreFoundation;

namespace Xamarin.MacDev {
	public delegate void ApplicationsFetchedCallback (nint numberA, NSSet applications, nint numberB);
}
