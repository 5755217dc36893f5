// Stand-in for macOS Foundation (the macOS host is not rebuilt), with the members the MacDev files
// call: NSData, the bytes that the Security stand-in hands back; NSHttpCookieStorage, the cookies of
// every NSUrlSessionHandler (an HttpClientHandler here); NSHost, this machine.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace Foundation {
	public class NSData {
		readonly byte[] bytes;

		NSData (byte[] bytes)
		{
			this.bytes = bytes;
		}

		public static NSData FromArray (byte[] bytes) => new NSData ((byte[]) bytes.Clone ());

		public byte[] ToArray () => (byte[]) bytes.Clone ();
	}
}

namespace Foundation {
	public class NSHttpCookieStorage {
		public static NSHttpCookieStorage SharedStorage { get; } = new NSHttpCookieStorage ();

		internal CookieContainer Container { get; } = new CookieContainer ();

		public IEnumerable<Cookie> Cookies => Container.GetAllCookies ();

		public void DeleteCookie (Cookie cookie) => cookie.Expired = true;
	}

	public class NSUrlSessionHandler : HttpClientHandler {
		public NSUrlSessionHandler ()
		{
			CookieContainer = NSHttpCookieStorage.SharedStorage.Container;
		}
	}

	public class NSHost {
		public static NSHost Current { get; } = new NSHost ();

		public string LocalizedName => Environment.MachineName;
	}
}
