/*
 * Exception that carries the portal's numeric error code and splices it into the standard
 * exception text.
 */
using System;
using System.Text;

namespace Xamarin.MacDev {
	public class AppleDeveloperServicesException : Exception {
		public AppleDeveloperServicesException (string message, int code) : base (message)
		{
			ErrorCode = code;
		}
		
		public int ErrorCode { get; private set; }
		
		public override string ToString ()
		{
			var buf = new StringBuilder (base.ToString ());
			int index = 0;
			
			// Finds the first colon. Without one, index stays 0, so "Error Code 42" would be
			// prepended to the whole text.
			for (int i = 0; i < buf.Length; i++) {
				if (buf[i] == ':') {
					index = i;
					break;
				}
			}
			
			buf.Insert (index, string.Format ("Error Code {0}", ErrorCode));
			
			return buf.ToString ();
		}
	}
}
