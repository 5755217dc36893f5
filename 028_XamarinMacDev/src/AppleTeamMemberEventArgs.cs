/*
 * Carries one team member as the payload of a change event.
 */
using System;

namespace Xamarin.MacDev
{
	public class AppleTeamMemberEventArgs : EventArgs
	{
		public AppleTeamMemberEventArgs (AppleTeamMember teamMember)
		{
			TeamMember = teamMember;
		}

		public AppleTeamMember TeamMember { get; private set; }
	}	
}
