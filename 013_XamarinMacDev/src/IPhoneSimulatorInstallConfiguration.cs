/*
 * Holds the app bundle and simulator device for an install. The session delegate relays simulator
 * session start and end callbacks to the Started and Ended events, and skips any event without a
 * handler.
 */
using System;

namespace Xamarin.MacDev {
	public class IPhoneSimulatorInstallConfiguration {
		public AppBundle AppBundle;
		public SimDevice Device;
	}

	class IPhoneSimulatorSessionDelegate : SimulatorSessionDelegate
	{
		public override void SessionEnded (DTiPhoneSimulatorSession session, Foundation.NSError error)
		{
			if (Ended != null)
				Ended (session, error);
		}

		public override void SessionStarted (DTiPhoneSimulatorSession session, bool started, Foundation.NSError error)
		{
			if (Started != null)
				Started (session, started, error);
		}

		public event Action<DTiPhoneSimulatorSession, bool, Foundation.NSError> Started;
		public event Action<DTiPhoneSimulatorSession, Foundation.NSError> Ended;
	}
}
