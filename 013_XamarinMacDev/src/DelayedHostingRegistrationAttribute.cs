/*
 * Delays Objective-C registration of marked types until MacServices.CanRegisterNow becomes true.
 */
using ObjCRuntime;

namespace Xamarin.MacDev
{
	class DelayedHostingRegistrationAttribute : DelayedRegistrationAttribute
	{
		public override bool Delay {
			get { 
				return !MacServices.CanRegisterNow;
			}
		}
	} 
}
