// Stand-in for DTXConnection, the connection class of Apple's private DTXConnectionServices
// framework that the MacDev files bind (the macOS host is not rebuilt): a connection to a device's
// instruments server, named by its identifier.
using System;

namespace Xamarin.MacDev {
	public class DTXConnection {
		public DTXConnection (string identifier)
		{
			Identifier = identifier;
		}

		public string Identifier { get; }
	}
}
