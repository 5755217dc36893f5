/*
 * Outcome of connecting: a connected flag, an optional message and captured error info.
 * ExceptionDispatchInfo.Throw rethrows the original exception later with its stack trace kept.
 */
using System.Runtime.ExceptionServices;

namespace Xamarin.Messaging.Ssh
{
	public class ConnectionResult
	{
		public ConnectionResult ()
		{
		}

		public ConnectionResult (bool connected, string message = null, ExceptionDispatchInfo errorInfo = null)
		{
			IsConnected = connected;
			Message = message;
			ErrorInfo	= errorInfo;
		}

		public bool IsConnected { get; set; }

		public string Message { get; set; }

		public ExceptionDispatchInfo ErrorInfo { get; set; }
	}
}
