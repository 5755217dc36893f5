// Stand-in for macOS Foundation (the macOS host is not rebuilt): NSData, the bytes that the
// Security stand-in hands back, with the members the MacDev files call.
using System;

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
