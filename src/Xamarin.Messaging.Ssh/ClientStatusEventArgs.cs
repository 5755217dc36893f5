/*
 * Read-only pair of a client id and its status, handed to event handlers.
 */
using System;

namespace Xamarin.Messaging.Ssh
{
	public class ClientStatusEventArgs : EventArgs
	{
		public ClientStatusEventArgs (string clientid, ClientStatus status)
		{
			ClientId = clientid;
			Status = status;
		}

		public string ClientId {
			get;
		}

		public ClientStatus Status {
			get;
		}
	}
}
