/*
 * Kinds of status update; each has one matching StatusChangedMessage factory method.
 */
namespace Xamarin.Messaging.Profiler
{
	public enum StatusChangedState
	{
		AppTerminated,
		ErrorOccurred,
		OutputReceived
	}
}
