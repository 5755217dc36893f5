/*
 * Carries one team as the payload of a change event.
 */
using System;

namespace Xamarin.MacDev
{
	public class AppleTeamEventArgs : EventArgs
	{
        public AppleTeamEventArgs (AppleTeam team)
		{
			Team = team;
        }

		public AppleTeam Team { get; private set; }
    }
}
