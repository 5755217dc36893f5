// Stand-in for macOS Foundation (the macOS host is not rebuilt), with the members the MacDev files
// call: NSData, the bytes that the Security stand-in hands back; NSHttpCookieStorage, the cookies of
// every NSUrlSessionHandler (an HttpClientHandler here); NSHost, this machine. When the variable
// DEVELOPER_PORTAL_URL is set (say http://127.0.0.1:8443), a handler sends the requests for the
// developer portal's hosts there instead, keeping their path and query (stubs/Portal stands in for it).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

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
		static readonly string[] PortalHosts = { "idmsa.apple.com", "itunesconnect.apple.com", "developerservices2.apple.com", "developer.apple.com" };

		public NSUrlSessionHandler ()
		{
			CookieContainer = NSHttpCookieStorage.SharedStorage.Container;
		}

		protected override Task<HttpResponseMessage> SendAsync (HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var portal = Environment.GetEnvironmentVariable ("DEVELOPER_PORTAL_URL");
			if (!string.IsNullOrEmpty (portal) && Array.IndexOf (PortalHosts, request.RequestUri.Host) >= 0)
				request.RequestUri = new Uri (new Uri (portal), request.RequestUri.PathAndQuery);
			return base.SendAsync (request, cancellationToken);
		}
	}

	public class NSHost {
		public static NSHost Current { get; } = new NSHost ();

		public string LocalizedName => Environment.MachineName;
	}
}
