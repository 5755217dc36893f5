// Stand-in for macOS CoreFoundation (the macOS host is not rebuilt): CFUrl, a URL made from a string.
using System;

namespace CoreFoundation {
	public class CFUrl {
		CFUrl (Uri uri)
		{
			Uri = uri;
		}

		public Uri Uri { get; }

		public static CFUrl FromUrlString (string url, CFUrl baseurl)
		{
			Uri uri;
			return (baseurl == null ? Uri.TryCreate (url, UriKind.Absolute, out uri) : Uri.TryCreate (baseurl.Uri, url, out uri)) ? new CFUrl (uri) : null;
		}

		public override string ToString () => Uri.ToString ();
	}
}
