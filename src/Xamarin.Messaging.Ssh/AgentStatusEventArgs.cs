/*
 * Carries an agent, its status and an error text to event handlers. Error is an empty string, not
 * null, when the caller omits it.
 */
using System;


namespace Xamarin.Messaging.Ssh
{
	public class AgentStatusEventArgs : EventArgs
	{
		public AgentStatusEventArgs (AgentInfo agent, AgentStatus status, string error = "")
		{
			Agent = agent;
			Status = status;
			Error = error;
		}

		public AgentInfo Agent {
			get;
		}

		public AgentStatus Status {
			get;
		}

		public string Error {
			get;
		}
	}
}
